using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountLogoutFailed"/>
    /// </summary>
    public sealed class AccountLogoutFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="accountId">Account id</param>
        /// <param name="userId">User id</param>
        /// <param name="identityProvider">Identity provider</param>
        /// <param name="exception">The exception that is thrown when the logout failed</param>
        internal AccountLogoutFailedEventArgs(long accountId,
                                              string userId,
                                              string identityProvider,
                                              Exception exception = null)
        {
            // These arguments carry no client id, unlike most account events. Exception stays null
            // when omitted, and the strings are stored unchecked.
            AccountId = accountId;
            UserId = userId;
            IdentityProvider = identityProvider;
            Exception = exception;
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
        /// The exception that is thrown when the logout failed
        /// </summary>
        public Exception Exception { get; }
    }
}
