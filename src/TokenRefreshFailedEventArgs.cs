/*
 * Reports a failed token refresh for an account session; the two flags tell whether the refresh
 * request and the token validation succeeded, and unlike the ids they can be changed after
 * construction.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public class TokenRefreshFailedEventArgs : EventArgs
    {
        public TokenRefreshFailedEventArgs(long accountId, long sessionId, bool tokenRefreshRequestSucceeded, bool tokenValidationSucceeded)
        {
            AccountId = accountId;
            SessionId = sessionId;
            TokenRefreshRequestSucceeded = tokenRefreshRequestSucceeded;
            TokenValidationSucceeded = tokenValidationSucceeded;
        }

        public long AccountId { get; }
        public long SessionId { get; }
        public bool TokenRefreshRequestSucceeded { get; set; }
        public bool TokenValidationSucceeded { get; set; }
    }
}
