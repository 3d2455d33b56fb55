/*
 * Result of a license token upgrade, holding the returned license key and whether the upgrade was
 * skipped. It counts as a success only when the base result succeeds and a key carrying a token is
 * present. Copy clones it through the copy constructor.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    public class UpgradeLicenseTokenResult : AuthenticatedCommandResult
    {
        public UpgradeLicenseTokenResult()
        {
        }

        public UpgradeLicenseTokenResult(UpgradeLicenseTokenResult result) : base(result)
        {
            this.LicenseKey = result.LicenseKey;
            this.SkippedUpgrade = result.SkippedUpgrade;
        }

        public LicenseKey LicenseKey { get; set; }

        public bool SkippedUpgrade { get; set; }

        public override bool IsSuccess()
        {
            return base.IsSuccess() && this.LicenseKey != null && this.LicenseKey.HasToken;
        }

        public override CommandResult Copy()
        {
            return new UpgradeLicenseTokenResult(this);
        }
    }
}
