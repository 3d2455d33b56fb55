/*
 * Decides whether a failed cloud operation means quota or funds have run out, based on the status
 * code and the error body text.
 */
using System;
using System.Net;

namespace Welnodor.WebPortalClient.Api.WebPortal
{
    internal static class CloudOperationErrorResponseHelper
    {
        private const string InsufficientFundsError = "Insufficient funds";

        /// <summary>
        /// A 402 always counts; a 429 counts only when the body mentions insufficient funds,
        /// ignoring case.
        /// </summary>
        public static bool IsQuotaExceeded(HttpStatusCode? statusCode, string errorResponse)
        {
            if (statusCode == HttpStatusCode.PaymentRequired)
            {
                return true;
            }

            return statusCode == HttpStatusCode.TooManyRequests &&
                   !string.IsNullOrEmpty(errorResponse) &&
                   errorResponse.IndexOf(InsufficientFundsError, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
