/*
 * Immutable carrier for a changed license token, raised by EventListener when a token is upgraded
 * (with the token from the event) or refreshed (with the token from the local store).
 */
using System;

namespace Welnodor.WebPortalClient
{
    public class SoftwareLicenseTokenUpdatedEventArgs : EventArgs
    {
        public SoftwareLicenseTokenUpdatedEventArgs(long clientId, long accountId, string licenseKey, string licenseToken, UpdateSoftwareLicenseTokenTrigger triggeredBy)
        {
            ClientId = clientId;
            AccountId = accountId;
            LicenseKey = licenseKey;
            LicenseToken = licenseToken;
            TriggeredBy = triggeredBy;
        }

        public long ClientId { get; }
        public long AccountId { get; }
        public string LicenseKey { get; }
        public string LicenseToken { get; }
        public UpdateSoftwareLicenseTokenTrigger TriggeredBy { get; }
    }
}
