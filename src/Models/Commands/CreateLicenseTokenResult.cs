/*
 * Result of creating a license token. Success also needs a returned license key that holds a
 * token.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CreateLicenseTokenResult : AuthenticatedCommandResult
    {
        public CreateLicenseTokenResult() : base() { }

        /// <summary>
        /// The copy shares the same LicenseKey object.
        /// </summary>
        public CreateLicenseTokenResult(CreateLicenseTokenResult result) : base(result)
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
            return new CreateLicenseTokenResult(this);
        }

        #endregion
    }
}
