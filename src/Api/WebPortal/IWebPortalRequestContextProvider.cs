/*
 * Supplies web-portal request contexts for the active session or a given session id. The access
 * token is included unless the caller passes false.
 */
namespace Welnodor.WebPortalClient.Api.WebPortal
{
    internal interface IWebPortalRequestContextProvider
    {
        WebPortalRequestContext GetActiveContext(bool withAccessToken = true);
        WebPortalRequestContext GetContext(long sessionId, bool withAccessToken = true);
    }
}
