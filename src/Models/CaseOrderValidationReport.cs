using System;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// Snapshot of a validation handed to consumers. The constructor's callback lets MarkAsRead
    /// update the read state at its source as well.
    /// </summary>
    public sealed class CaseOrderValidationReport
    {
        private readonly Action _markAsRead;

        internal CaseOrderValidationReport(Action markAsRead)
        {
            _markAsRead = markAsRead;
        }

        /// <summary>
        /// Indicates whether this validation result is unread by the consumer.
        /// </summary>
        public bool IsUnread { get; internal set; }

        /// <summary>
        /// The validation status describing whether the case order was approved, denied, timed out, or encountered an exception.
        /// </summary>
        public CaseOrderValidationStatus Status { get; internal set; }

        /// <summary>
        /// The behavior flags set for this request and the validation result.
        /// </summary>
        public CaseOrderBehavior CaseOrderBehavior { get; internal set; }

        /// <summary>
        /// Unique identifier for the case order validation request.
        /// </summary>
        public string CaseOrderId { get; internal set; }

        /// <summary>
        /// Detailed result information from the validation process, can be null, e.g., if <see cref="Status"/> is <see cref="CaseOrderValidationStatus.Exception"/> or <see cref="CaseOrderValidationStatus.Timeout"/>.
        /// </summary>
        public CaseOrderResult CaseOrderResult { get; internal set; }

        /// <summary>
        /// Exception information if an error occurred during validation, e.g., if <see cref="Status"/> is <see cref="CaseOrderValidationStatus.Exception"/> or otherwise.
        /// </summary>
        public Exception Exception { get; internal set; }

        /// <summary>
        /// Indicates whether approval is mandatory based on the behavior flags set for this request and the config file.
        /// </summary>
        public bool IsApprovalMandatory { get; internal set; }

        /// <summary>
        /// Marks this validation report as read by the consumer.
        /// This updates the <see cref="IsUnread"/> property to reflect the read status.
        /// </summary>
        public void MarkAsRead()
        {
            // The callback runs before the local flag is cleared. Without a callback, only the
            // local flag changes.
            _markAsRead?.Invoke();
            IsUnread = false;
        }

        public bool IsInErrorState()
        {
            // Denied counts as an error even without an exception. Any status other than these
            // three is not an error state.
            return Status == CaseOrderValidationStatus.Exception ||
                   Status == CaseOrderValidationStatus.Denied ||
                   Status == CaseOrderValidationStatus.Timeout;
        }

        public string GetErrorMessage(string prefix = "")
        {
            // Reject reason first, then the exception message on a new line. With neither present,
            // only the prefix is returned, and a null prefix counts as empty.
            string message = CaseOrderResult?.RejectReason ?? string.Empty;
            if (Exception?.Message != null)
            {
                message += Environment.NewLine + Exception?.Message;
            }

            return (prefix ?? string.Empty) + message;
        }
    }
}
