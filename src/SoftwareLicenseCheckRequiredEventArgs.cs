/*
 * Immutable carrier for a required license check, which EventListener builds from a logged
 * check-required event with every field passed through unchanged. It gives readers the client,
 * account, key, token, whether the license is dynamic, the token validation result and what
 * triggered the check.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public class SoftwareLicenseCheckRequiredEventArgs : EventArgs
    {
        public SoftwareLicenseCheckRequiredEventArgs
        (
            long clientId, 
            long accountId, 
            string licenseKey, 
            string licenseToken, 
            bool hasDynamicLicense, 
            Models.LicenseTokenValidationResult validationResult, 
            SoftwareLicenseCheckRequiredTrigger triggeredBy
        )
        {
            ClientId = clientId;
            AccountId = accountId;
            LicenseKey = licenseKey;
            LicenseToken = licenseToken;
            HasDynamicLicense = hasDynamicLicense;
            ValidationResult = validationResult;
            TriggeredBy = triggeredBy;
        }

        public long ClientId { get; }
        public long AccountId { get; }
        public string LicenseKey { get; }
        public string LicenseToken { get; }
        public bool HasDynamicLicense { get; }
        public Models.LicenseTokenValidationResult ValidationResult { get; }
        public SoftwareLicenseCheckRequiredTrigger TriggeredBy { get; }
    }
}
