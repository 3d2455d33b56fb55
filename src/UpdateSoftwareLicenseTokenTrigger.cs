/*
 * Whether a license token was refreshed or upgraded.
 */
namespace Welnodor.WebPortalClient
{
    public enum UpdateSoftwareLicenseTokenTrigger
    {
        TokenRefreshed,
        TokenUpgraded
    }
}
