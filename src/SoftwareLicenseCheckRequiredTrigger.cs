/*
 * Why a license check is required; the values start at 1, so no member is 0.
 */
namespace Welnodor.WebPortalClient
{
    public enum SoftwareLicenseCheckRequiredTrigger
    {
        InvalidToken = 1,
        ExpiredToken,
        ExpiredLicense,
        ExpiredLicenseKey,
        TokenUpgradeRequired
    }
}
