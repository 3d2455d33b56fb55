/*
 * Fixed outcome of a login attempt: its status, the login message, an optional exception, and
 * extra error-reporting text that defaults to an empty string.
 */
using System;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;

namespace Welnodor.WebPortalClient.Models
{
    internal sealed class LoginResult
    {
        internal LoginResult(LoginStatus status, LoginMessage message, Exception exception = null, string errorReportingAdditionalMessage = "")
        {
            Status = status;
            Message = message;
            Exception = exception;
            ErrorReportingAdditionalMessage = errorReportingAdditionalMessage;
        }

        public LoginStatus Status { get; }
        public LoginMessage Message { get; }
        public Exception Exception { get; }
        public string ErrorReportingAdditionalMessage { get; }
    }
}
