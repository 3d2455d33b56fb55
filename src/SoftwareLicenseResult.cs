/*
 * Result of a license request that adds the account, key and token obtained and the reasons one
 * may be missing. IsSuccess requires the base result to succeed, a non-empty key and token, and
 * none of the failure flags set.
 */
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Time;

namespace Welnodor.WebPortalClient
{
    public class SoftwareLicenseResult : Models.Result
    {
        public long AccountId { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseToken { get; set; }
        public bool UserLoginRequired { get; set; }
        public bool NoElegibleLicenseKeysFound { get; set; }

        public bool InvalidSystemTimeDetected
        {
            get
            {
                // A missing system time evaluation counts as valid time, so it does not block
                // success.
                if (SystemTimeEvaluationResult is null)
                {
                    return false;
                }

                return SystemTimeEvaluationResult.IsValid == false;
            }
        }

        public SystemTimeEvaluationResult? SystemTimeEvaluationResult { get; set; }

        public override bool IsSuccess()
        {
            return base.IsSuccess()
                && string.IsNullOrEmpty(LicenseKey) == false
                && string.IsNullOrEmpty(LicenseToken) == false
                && UserLoginRequired == false
                && NoElegibleLicenseKeysFound == false
                && InvalidSystemTimeDetected == false;
        }
    }
}
