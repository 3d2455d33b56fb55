using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountLoginSuggested"/>
    /// </summary>
    public class AccountLoginSuggestedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="accountId">Account id</param>
        /// <param name="userId">User id</param>
        /// <param name="identityProvider">Identity provider</param>
        /// <param name="sessionUuid">Session id</param>
        /// <param name="isRealIdentity"><c>True</c> if an actual user is performing the account log in, <c>False</c> if otherwise</param>
        /// <param name="sessionExpirationDate">Session expiration date</param>
        public AccountLoginSuggestedEventArgs(long accountId,
                                              string userId,
                                              string identityProvider,
                                              string sessionUuid,
                                              bool isRealIdentity,
                                              DateTime sessionExpirationDate)
        {
            // Unlike the other event arguments, this constructor is public, so code outside the
            // library can create these. No value is validated.
            AccountId = accountId;
            UserId = userId;
            IdentityProvider = identityProvider;
            SessionUuid = sessionUuid;
            IsRealIdentity = isRealIdentity;
            // The DateTime keeps whatever Kind the caller gave it. Nothing converts it to UTC or
            // local time, so comparisons must account for that.
            SessionExpirationDate = sessionExpirationDate;
        }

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
        /// <c>True</c> if an actual user is performing the account log in, <c>False</c> if otherwise
        /// </summary>
        public bool IsRealIdentity { get; }
        /// <summary>
        /// Session expiration date
        /// </summary>
        public DateTime SessionExpirationDate { get; }
    }
}
