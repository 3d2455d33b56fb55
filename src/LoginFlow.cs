/*
 * Login flows: Default is 0 and SingleSignOn is 1.
 */
namespace Welnodor.WebPortalClient
{
    public enum LoginFlow
    {
        Default,
        SingleSignOn
    }
}
