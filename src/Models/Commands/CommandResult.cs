/*
 * Holds the common outcome of a command: error text, an exception and flags, with derived checks
 * for cancellation and an invalid system clock. Success here means no exception and no error
 * message. Derived result classes narrow that through IsSuccess and reproduce their own type
 * through Copy.
 */
using System;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CommandResult
    {
        public CommandResult() { }

        /// <summary>
        /// Reference-typed fields such as Exception are assigned, so the copy shares the same
        /// exception object.
        /// </summary>
        public CommandResult(CommandResult result)
        {
            IsConsolidated = result.IsConsolidated;
            Exception = result.Exception;
            ErrorMessage = result.ErrorMessage;
            ErrorReportingAdditionalMessage = result.ErrorReportingAdditionalMessage;
            IsCriticalError = result.IsCriticalError;
        }

        #region Properties

        public bool IsConsolidated { get; set; }

        public Exception Exception { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorReportingAdditionalMessage { get; set; }

        public bool IsCriticalError { get; set; }

        /// <summary>
        /// Matches the two exception types exactly, so any other subclass of
        /// OperationCanceledException does not count as cancelled.
        /// </summary>
        public bool IsCancelled
        {
            get
            {
                return Exception != null && (Exception.GetType() == typeof(TaskCanceledException) || Exception.GetType() == typeof(OperationCanceledException));
            }
        }

        /// <summary>
        /// True only when the exception is exactly Time.InvalidSystemTimeException and carries an
        /// evaluation result marked not valid. A null evaluation result gives false.
        /// </summary>
        public bool InvalidSystemTimeDetected
        {
            get
            {
                return Exception != null && Exception.GetType() == typeof(Time.InvalidSystemTimeException) && ((Time.InvalidSystemTimeException)Exception).SystemTimeEvaluationResult != null && !((Time.InvalidSystemTimeException)Exception).SystemTimeEvaluationResult.IsValid;
            }
        }

        public bool HasException
        {
            get
            {
                return Exception != null;
            }
        }

        public bool HasErrorReportingAdditionalMessage
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorReportingAdditionalMessage);
            }
        }

        public bool HasErrorMessage
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorMessage);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// An empty ErrorMessage counts as none. IsConsolidated, IsCriticalError and the additional
        /// reporting message do not affect success.
        /// </summary>
        public virtual bool IsSuccess()
        {
            return !HasException && !HasErrorMessage;
        }

        public virtual CommandResult Copy()
        {
            return new CommandResult(this);
        }

        #endregion
    }
}
