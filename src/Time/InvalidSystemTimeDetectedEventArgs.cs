/*
 * Event data that carries one SystemTimeEvaluationResult, which must not be null; passing null
 * makes the constructor throw ArgumentNullException.
 */
using System;

namespace Welnodor.WebPortalClient.Time
{
    public sealed class InvalidSystemTimeDetectedEventArgs : EventArgs
    {
        public InvalidSystemTimeDetectedEventArgs(SystemTimeEvaluationResult result)
        {
            this.Result = result ?? throw new ArgumentNullException(nameof(result));
        }

        public SystemTimeEvaluationResult Result { get; }
    }
}
