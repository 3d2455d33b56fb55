/*
 * Carries the bearer token for a request context, fixed at construction.
 */
namespace Welnodor.WebPortalClient.Api;

public class RequestContext
{
    public RequestContext(string accessToken)
    {
        AccessToken = accessToken;
    }

    public string AccessToken { get; }
}
