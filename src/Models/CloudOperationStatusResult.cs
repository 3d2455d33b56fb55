/*
 * Reports the cloud status returned for a request: whether cloud is enabled, terms acceptance,
 * links, and available operations.
 */
using System.Net;

namespace Welnodor.WebPortalClient.Models
{
    public class CloudOperationStatusResult : Result
    {
        public bool CloudEnabled { get; set; }
        public bool CloudTermsAndConditionsApproved { get; set; }
        public string CloudTermsAndConditionsUrl { get; set; }
        public string CloudUrl { get; set; }
        public CloudOperationInfo[] Operations { get; set; }
        public bool UserLoginRequired { get; set; }
        public HttpStatusCode? StatusCode { get; set; }

        /// <summary>
        /// Adds a rule to the base check (no exception, no error-reporting message): a required
        /// user login also counts as failure.
        /// </summary>
        public override bool IsSuccess()
        {
            return base.IsSuccess() && !UserLoginRequired;
        }
    }
}
