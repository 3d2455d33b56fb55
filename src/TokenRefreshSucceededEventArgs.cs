/*
 * Identifies the account and session whose token refresh succeeded; both values are fixed at
 * construction.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public class TokenRefreshSucceededEventArgs : EventArgs
    {
        public TokenRefreshSucceededEventArgs(long accountId, long sessionId)
        {
            AccountId = accountId;
            SessionId = sessionId;
        }

        public long AccountId { get; }
        public long SessionId { get; }
    }
}
