using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// This class defines parameters needed to handle the event from <see cref="WebPortalClient.ClientError"/>
    /// </summary>
    public sealed class ClientErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="isCritical"><c>True</c> if the error is critical, <c>False</c> if otherwise</param>
        /// <param name="message">Error Message</param>
        /// <param name="exception">Exception</param>
        internal ClientErrorEventArgs(bool isCritical, string message, Exception exception = null, string errorReportingAdditionalMessage="", string userId="", bool isCloudOperation=false,bool isCloudOperationOutOfQuota=false)
        {
            // Null, empty or whitespace-only messages become "", so Message is never null.
            // ErrorReportingAdditionalMessage and UserId are not normalized and can still be null
            // if a caller passes null.
            if(string.IsNullOrWhiteSpace(message))
            {
                message = "";
            }

            IsCritical = isCritical;
            Message = message;
            Exception = exception;
            ErrorReportingAdditionalMessage = errorReportingAdditionalMessage;
            UserId = userId;
            IsCloudOperation = isCloudOperation;
            // The quota flag is set independently. Nothing here requires IsCloudOperation to be
            // true when IsCloudOperationOutOfQuota is true.
            IsCloudOperationOutOfQuota = isCloudOperationOutOfQuota;
        }

        /// <summary>
        /// <c>True</c> if the error is critical, <c>False</c> if otherwise
        /// </summary>
        public bool IsCritical { get; }
        /// <summary>
        /// Error Message
        /// </summary>
        public string Message { get; }
        /// <summary>
        /// exception
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Additional message passed to error reporting
        /// </summary>
        public string ErrorReportingAdditionalMessage { get; }
        /// <summary>
        /// UserId for which the error applies
        /// </summary>
        public string UserId { get; }

        /// <summary>
        /// Determines the nature of the error, as a concurrent operation vs a checkout
        /// </summary>
        public bool IsCloudOperation { get; }
        /// <summary>
        /// Determines if the error is due to a cloud operation which failed because of lack of quota
        /// </summary>
        public bool IsCloudOperationOutOfQuota { get; }
    }
}
