/*
 * Result of creating a dynamic license. It succeeds only when the authenticated checks pass and a
 * license key came back.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CreateDynamicLicenseResult : AuthenticatedCommandResult
    {
        public CreateDynamicLicenseResult() : base() { }

        /// <summary>
        /// The copy shares the same LicenseKey object.
        /// </summary>
        public CreateDynamicLicenseResult(CreateDynamicLicenseResult result) : base(result)
        {
            LicenseKey = result.LicenseKey;
        }

        #region Properties

        public LicenseKey LicenseKey { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Unlike the token results, this does not require the key to hold a token.
        /// </summary>
        public override bool IsSuccess()
        {
            return base.IsSuccess() && LicenseKey != null;
        }

        public override CommandResult Copy()
        {
            return new CreateDynamicLicenseResult(this);
        }

        #endregion
    }
}
