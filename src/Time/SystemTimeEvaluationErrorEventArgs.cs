/*
 * Event data that wraps a single Exception, stored exactly as given with no null check, so
 * Exception may be null.
 */
using System;

namespace Welnodor.WebPortalClient.Time
{
    public sealed class SystemTimeEvaluationErrorEventArgs : EventArgs
    {
        public SystemTimeEvaluationErrorEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; }
    }
}
