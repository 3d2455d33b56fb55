using System;

namespace Welnodor.WebPortalClient.Time
{
    /// <summary>
    /// The exception that is thrown when a server action is attempted to be performed for a
    /// client with an invalid system time, which cannot access the server anymore.
    /// </summary>
    public class InvalidSystemTimeException : Exception
    {
        /// <summary>
        /// This overload leaves SystemTimeEvaluationResult null.
        /// </summary>
        public InvalidSystemTimeException(
            string message,
            Exception innerException = null) : base(message, innerException)
        {
        }

        /// <summary>
        /// The evaluation result is stored without a null check, so callers may still find it null.
        /// </summary>
        public InvalidSystemTimeException(
            string message,
            SystemTimeEvaluationResult systemTimeEvaluationResult,
            Exception innerException = null) : base(message, innerException)
        {
            this.SystemTimeEvaluationResult = systemTimeEvaluationResult;
        }

        public SystemTimeEvaluationResult SystemTimeEvaluationResult { get; }
    }
}
