using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountLoggedOut"/>
    /// </summary>
    public sealed class AccountLoggedOutEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientId">Client id</param>
        /// <param name="accountId">Account id</param>
        /// <param name="userId">User id</param>
        /// <param name="identityProvider">Identity provider</param>
        /// <param name="sessionUuid">Session id</param>
        /// <param name="sessionType">Session type</param>
        /// <param name="hasRealIdentity">
        /// <c>True</c> if an actual user is performing the account log out, <c>False</c> if otherwise
        /// </param>
        /// <param name="wasActiveAccount"><c>True</c> if the account is the active one, <c>False</c> if otherwise</param>
        /// <param name="trigger">The logout trigger (see <see cref="LogoutTrigger"/>).</param>
        /// <param name="serverMessage">Optional user-facing message from the server (e.g. "Automatic logout (time expired)"). Null or empty if not provided.</param>
        internal AccountLoggedOutEventArgs(long clientId,
                                           long accountId,
                                           string userId,
                                           string identityProvider,
                                           string sessionUuid,
                                           string sessionType,
                                           bool hasRealIdentity,
                                           bool wasActiveAccount,
                                           LogoutTrigger trigger,
                                           string serverMessage = null)
        {
            // Every value is stored as passed and none is validated. Handlers should expect null
            // or empty identity and session strings.
            ClientId = clientId;
            AccountId = accountId;
            UserId = userId;
            IdentityProvider = identityProvider;
            SessionUuid = sessionUuid;
            // sessionUuid and sessionType are adjacent string parameters, so swapping them at a
            // call site compiles without warning.
            SessionType = sessionType;
            HasRealIdentity = hasRealIdentity;
            // hasRealIdentity and wasActiveAccount are adjacent bool parameters. Swapping them
            // compiles, so callers must keep the documented order.
            WasActiveAccount = wasActiveAccount;
            Trigger = trigger;
            // serverMessage defaults to null when omitted. HasServerMessage treats null and empty
            // alike, so handlers should test that property rather than checking for null.
            ServerMessage = serverMessage;
        }

        /// <summary>
        /// Client id
        /// </summary>
        public long ClientId { get; }
        /// <summary>
        /// Account id
        /// </summary>
        public long AccountId { get; }
        /// <summary>
        /// User id
        /// </summary>
        public string UserId { get; }
        /// <summary>
        /// Identity provider
        /// </summary>
        public string IdentityProvider { get; }
        /// <summary>
        /// Session id
        /// </summary>
        public string SessionUuid { get; }
        /// <summary>
        /// Session type
        /// </summary>
        public string SessionType { get; }
        /// <summary>
        /// <c>True</c> if an actual user is performing the account log out, <c>False</c> if otherwise
        /// </summary>
        public bool HasRealIdentity { get; }
        /// <summary>
        /// <c>True</c> if the account is the active one, <c>False</c> if otherwise
        /// </summary>
        public bool WasActiveAccount { get; }
        /// <summary>
        /// Server-reported reason for this logout.
        /// </summary>
        public LogoutTrigger Trigger { get; }
        /// <summary>
        /// User-facing message from the server (e.g. "Automatic logout (time expired)"). May be null or empty if not provided.
        /// </summary>
        public string ServerMessage { get; }
        /// <summary>
        /// Indicates whether the server provided a message for this logout.
        /// </summary>
        public bool HasServerMessage => !string.IsNullOrEmpty(ServerMessage);
    }
}
