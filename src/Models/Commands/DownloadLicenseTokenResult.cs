/*
 * Result of downloading a license token. Beyond the authenticated checks, it needs a license key
 * that holds a token.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class DownloadLicenseTokenResult : AuthenticatedCommandResult
    {
        public DownloadLicenseTokenResult() : base() { }

        /// <summary>
        /// Copies by reference, so both results point at one LicenseKey.
        /// </summary>
        public DownloadLicenseTokenResult(DownloadLicenseTokenResult result) : base(result)
        {
            LicenseKey = result.LicenseKey;
        }

        #region Properties

        public LicenseKey LicenseKey { get; set; }

        #endregion

        #region Overrides

        public override bool IsSuccess()
        {
            return base.IsSuccess() && LicenseKey != null && LicenseKey.HasToken;
        }

        public override CommandResult Copy()
        {
            return new DownloadLicenseTokenResult(this);
        }

        #endregion
    }
}
