/*
 * Result of creating a cloud operation, holding its UUID, id, unit count, reason, use case, login,
 * quota and rate-limit flags, and HTTP status.
 */
using System.Net;

namespace Welnodor.WebPortalClient.Models
{
    public class CreateCloudOperationResult : Result
    {
        public string OperationUuid { get; set; }
        public string OperationId { get; set; }
        public int UnitCount { get; set; }
        public string RequestReason { get; set; }
        public string UseCaseId { get; set; }
        public bool UserLoginRequired { get; set; }
        public bool QuotaExceeded { get; set; }
        public bool RateLimited { get; set; }
        public HttpStatusCode? StatusCode { get; set; }

        /// <summary>
        /// Success also needs a non-empty operation UUID and none of the login, quota or rate-limit
        /// flags set. StatusCode is not consulted.
        /// </summary>
        public override bool IsSuccess()
        {
            return base.IsSuccess() &&
                   !string.IsNullOrEmpty(OperationUuid) &&
                   !UserLoginRequired &&
                   !QuotaExceeded &&
                   !RateLimited;
        }
    }
}
