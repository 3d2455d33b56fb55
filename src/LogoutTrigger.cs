/*
 * Why a logout happened; the values are 0, 1, 3 and 4.
 */
namespace Welnodor.WebPortalClient
{
    public enum LogoutTrigger
    {
        UserLogout,
        UserLogoutFromExternalApp,
        ExpiredOrInvalidSession = 3,
        SessionTerminated
    }
}
