/*
 * Names which token an expiry refers to: access, session or license.
 */
namespace Welnodor.WebPortalClient.Internal
{
    internal enum TokenExpiryType
    {
        AccessToken,
        SessionToken,
        LicenseToken
    }
}
