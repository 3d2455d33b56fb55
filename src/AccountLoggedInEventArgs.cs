using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountLoggedIn"/>
    /// </summary>
    public sealed class AccountLoggedInEventArgs : EventArgs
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
        /// <c>True</c> if an actual user is performing the account log in, <c>False</c> if otherwise
        /// </param>
        internal AccountLoggedInEventArgs(long clientId,
                                          long accountId,
                                          string userId,
                                          string identityProvider,
                                          string sessionUuid,
                                          string sessionType,
                                          bool hasRealIdentity)
        {
            // The strings are stored without checks, so a handler may receive null or empty values
            // for UserId, IdentityProvider, SessionUuid or SessionType.
            ClientId = clientId;
            AccountId = accountId;
            UserId = userId;
            IdentityProvider = identityProvider;
            // hasRealIdentity is assigned before the session fields but is the last parameter.
            // sessionUuid and sessionType are adjacent strings, so swapping them at a call site
            // still compiles.
            HasRealIdentity = hasRealIdentity;
            SessionUuid = sessionUuid;
            SessionType = sessionType;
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
        /// <c>True</c> if an actual user is performing the account log in, <c>False</c> if otherwise
        /// </summary>
        public bool HasRealIdentity { get; }
    }
}
