using System;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Models
{
    public class Result
    {
        public Exception Exception { get; set; }
        public string ErrorReportingAdditionalMessage { get; set; }
        public bool HasException { get { return Exception != null; } }
        public bool HasErrorReportingAdditionalMessage { get { return !String.IsNullOrEmpty(ErrorReportingAdditionalMessage); } }

        public bool IsCancelled
        {
            get
            {
                // Exact type match, so derived exception types do not count as cancelled.
                // TaskCanceledException derives from OperationCanceledException, which is why both
                // are listed.
                return Exception != null &&
                       (
                           Exception.GetType() == typeof(TaskCanceledException) ||
                           Exception.GetType() == typeof(OperationCanceledException)
                       );
            }
        }

        /// <summary>
        /// This method is overridden by subclasses to provide more detailed error status information. 
        /// Subclasses may perform additional checks, such as verifying HTTP status codes or validating API response content, 
        /// to determine if a request was truly successful or if it resulted in an error (e.g. API error).
        /// </summary>
        public virtual bool IsSuccess()
        {
            // A non-empty additional error message alone makes the result a failure, even without
            // an exception. Subclasses add their own conditions on top of this.
            return !HasException && !HasErrorReportingAdditionalMessage;
        }
    }
}
