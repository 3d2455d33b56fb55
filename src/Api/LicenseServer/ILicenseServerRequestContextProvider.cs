/*
 * Declares how to get a license-server RequestContext: the active one, or the one for a given
 * session id.
 */
namespace Welnodor.WebPortalClient.Api.LicenseServer
{
    internal interface ILicenseServerRequestContextProvider
    {
        RequestContext GetActiveContext();
        RequestContext GetContext(long sessionId);
    }
}
