/*
 * Result of refreshing a license token. Success needs a key that holds a token and no expiry
 * reported for the license or key.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class RefreshLicenseTokenResult : AuthenticatedCommandResult
    {
        public RefreshLicenseTokenResult() { }

        public RefreshLicenseTokenResult(RefreshLicenseTokenResult result)
            : base(result)
        {
            LicenseKey = result.LicenseKey;
            SkippedRefresh = result.SkippedRefresh;
            LicenseOrLicenseKeyExpired = result.LicenseOrLicenseKeyExpired;
        }

        #region Properties

        public LicenseKey LicenseKey { get; set; }

        /// <summary>
        /// Copied with the other fields but not read by IsSuccess, so a result with SkippedRefresh
        /// set can still count as successful.
        /// </summary>
        public bool SkippedRefresh { get; set; }

        public bool LicenseOrLicenseKeyExpired { get; set; }

        #endregion

        #region Overrides

        public override bool IsSuccess()
        {
            return base.IsSuccess() && LicenseKey != null && LicenseKey.HasToken && !LicenseOrLicenseKeyExpired;
        }

        public override CommandResult Copy()
        {
            return new RefreshLicenseTokenResult(this);
        }

        #endregion
    }
}
