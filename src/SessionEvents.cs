using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Contains the data for the <see cref="IClient.SessionExpired"/> event.
    /// </summary>
    public class SessionExpiredEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies the session by its numeric ID rather than the UUID used by login events.
        /// </summary>
        public SessionExpiredEventArgs(long accountId, long sessionId)
        {
            AccountId = accountId;
            SessionId = sessionId;
        }

        /// <summary>
        /// Gets the ID of the account that the session belongs to.
        /// </summary>
        public long AccountId { get; }

        /// <summary>
        /// Gets the ID of the session that was expired.
        /// </summary>
        public long SessionId { get; }
    }
    
    /// <summary>
    /// Contains the data for the <see cref="IClient.TokenRefreshFailed"/> event.
    /// </summary>
    public class TokenRefreshFailedEventArgs : EventArgs
    {
        /// <summary>
        /// The two flags separate a failed refresh request from a token that came back but failed
        /// validation.
        /// </summary>
        public TokenRefreshFailedEventArgs(long accountId, long sessionId, bool tokenRefreshRequestSucceeded, bool tokenValidationSucceeded)
        {
            AccountId = accountId;
            SessionId = sessionId;
            // These properties are settable, unlike the others here, so any handler can change
            // what later handlers see.
            TokenRefreshRequestSucceeded = tokenRefreshRequestSucceeded;
            TokenValidationSucceeded = tokenValidationSucceeded;
        }

        /// <summary>
        /// Gets the ID of the account that the session belongs to.
        /// </summary>
        public long AccountId { get; }

        /// <summary>
        /// Gets the ID of the session that failed to renew the token.
        /// </summary>
        public long SessionId { get; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the request succeeded.
        /// </summary>
        public bool TokenRefreshRequestSucceeded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the token validation succeeded.
        /// </summary>
        public bool TokenValidationSucceeded { get; set; }
    }
    
    /// <summary>
    /// Contains the data for the <see cref="IClient.TokenRefreshSucceeded"/> event.
    /// </summary>
    public class TokenRefreshSucceededEventArgs : EventArgs
    {
        public TokenRefreshSucceededEventArgs(long accountId, long sessionId)
        {
            AccountId = accountId;
            SessionId = sessionId;
        }

        /// <summary>
        /// Gets the ID of the account that the session belongs to.
        /// </summary>
        public long AccountId { get; }

        /// <summary>
        /// Gets the ID of the session that succeeded to renew the token.
        /// </summary>
        public long SessionId { get; }
    }
}
