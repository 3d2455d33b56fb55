/*
 * Options for the default login. The nullable flags let an unset option be told apart from an
 * explicit false.
 */
namespace Welnodor.WebPortalClient
{
    public interface IDefaultLoginOptions
    {
        string UserId { get; set; }
        string IdentityProvider { get; set; }
        bool? ForceShowLoginWindowEvenIfLoggedIn { get; set; }
        bool PreferLoginWithLastLoggedOutActiveAccount { get; set; }
        string LoginWindowTitle { get; set; }
        bool? EnforceValidRefreshTokenForCloudConnectionMode { get; set; }
    }
}
