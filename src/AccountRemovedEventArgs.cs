using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountRemoved"/>
    /// </summary>
    public sealed class AccountRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clientId">Client id</param>
        /// <param name="accountId">Account id</param>
        /// <param name="userId">User id</param>
        /// <param name="identityProvider">Identity provider</param>
        /// <param name="hasRealIdentity">
        /// <c>True</c> if an actual user is performing the account removal, <c>False</c> if otherwise
        /// </param>
        internal AccountRemovedEventArgs(long clientId, long accountId, string userId, string identityProvider, bool hasRealIdentity)
        {
            // Removal carries only the account identity and no session fields. Values are stored
            // as passed, and none is checked for null.
            ClientId = clientId;
            AccountId = accountId;
            UserId = userId;
            IdentityProvider = identityProvider;
            HasRealIdentity = hasRealIdentity;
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
        /// <c>True</c> if an actual user is performing the account removal, <c>False</c> if otherwise
        /// </summary>
        public bool HasRealIdentity { get; }
    }
}
