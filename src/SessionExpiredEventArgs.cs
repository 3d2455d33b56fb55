/*
 * Carries the account id and session id of an expired session; both are fixed at construction.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public class SessionExpiredEventArgs : EventArgs
    {
        public SessionExpiredEventArgs(long accountId, long sessionId)
        {
            AccountId = accountId;
            SessionId = sessionId;
        }

        public long AccountId { get; }
        public long SessionId { get; }
    }
}
