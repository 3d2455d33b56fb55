using System;

namespace Welnodor.WebPortalClient.Time
{
    /// <summary>
    /// The exception that is thrown when a trusted time cannot be requested.
    /// </summary>
    public class InvalidTrustedTimeException : Exception
    {
        /// <summary>
        /// When innerException is given, it holds the cause of the failed trusted time request.
        /// </summary>
        public InvalidTrustedTimeException(
            string message,
            Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
