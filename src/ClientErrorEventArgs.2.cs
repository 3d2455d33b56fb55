using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Contains the data for the <see cref="IClient.OperationalError"/> event.
    /// </summary>
    public sealed class ClientErrorEventArgs : EventArgs
    {
        internal ClientErrorEventArgs(bool isCritical, string message, Exception exception = null, string errorReportingAdditionalMessage = "")
        {
            // Null or whitespace-only messages become an empty string, so handlers can use Message
            // without a null check.
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "";
            }
            
            IsCritical = isCritical;
            Message = message;
            Exception = exception;
            // The default empty string is kept as given and is not normalised like Message, so
            // null passed explicitly stays null.
            ErrorReportingAdditionalMessage = errorReportingAdditionalMessage;
        }

        /// <summary>
        /// Gets a value denoting whether this error has been marked as critical.
        /// </summary>
        public bool IsCritical { get; }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Gets the exception that is associated with this error. This can be <c>null</c>.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Gets the additional message that is included in the server side error report
        /// within the error event info object.
        /// This message is meant to be checked or extended by the code that handles the error, e.g.
        /// the WebPortal app.
        /// </summary>
        public string ErrorReportingAdditionalMessage { get; }
    }
}
