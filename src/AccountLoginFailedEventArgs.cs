using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters used to handle the event from <see cref="WebPortalClient.AccountLoginFailed"/>
    /// </summary>
    public sealed class AccountLoginFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errorCause">Login error cause</param>
        /// <param name="exception"> The exception that is thrown when the login failed</param>
        internal AccountLoginFailedEventArgs(LoginErrorCause errorCause,
                                              Exception exception = null)
            : this(null, null, null, errorCause, exception)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="identityProvider">Identity provider</param>
        /// <param name="sessionUuid">Session id</param>
        /// <param name="errorCause">Login error cause</param>
        /// <param name="exception"> The exception that is thrown when the login failed</param>
        internal AccountLoginFailedEventArgs(string userId,
                                              string identityProvider,
                                              string sessionUuid,
                                              LoginErrorCause errorCause,
                                              Exception exception = null)
        {
            // When the shorter constructor is used, UserId, IdentityProvider and SessionUuid are
            // all null. Only ErrorCause is always supplied, so handlers must not assume the
            // identity fields are set.
            UserId = userId;
            IdentityProvider = identityProvider;
            SessionUuid = sessionUuid;
            ErrorCause = errorCause;
            // Exception stays null when the caller omits it, so a failure may carry only
            // ErrorCause.
            Exception = exception;
        }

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
        /// Error cause
        /// </summary>
        public LoginErrorCause ErrorCause { get; }
        /// <summary>
        /// The exception that is thrown when the login failed
        /// </summary>
        public Exception Exception { get; }
    }
}
