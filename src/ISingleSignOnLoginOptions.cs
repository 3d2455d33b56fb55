/*
 * Options for single sign-on login: access token, session id, session manager URL, region, user id
 * and identity provider, all settable strings.
 */
namespace Welnodor.WebPortalClient
{
    public interface ISingleSignOnLoginOptions
    {
        string AccessToken { get; set; }
        string SessionId { get; set; }
        string SessionManagerUrl { get; set; }
        string Region { get; set; }
        string UserId { get; set; }
        string IdentityProvider { get; set; }
    }
}
