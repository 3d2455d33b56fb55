/*
 * Why a license key is removed; the values start at 1.
 */
namespace Welnodor.WebPortalClient
{
    public enum RemoveSoftwareLicenseKeyTrigger
    {
        InvalidToken = 1,
        ExpiredToken,
        AccountLoggedOut,
        ExpiredLicenseOrLicenseKey
    }
}
