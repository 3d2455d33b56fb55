/*
 * Reasons single sign-on can fail: the session was not found or has expired.
 */
namespace Welnodor.WebPortalClient.Internal
{
    internal enum SingleSignOnFailureReason
    {
        SessionNotFound,
        SessionExpired
    }
}
