/*
 * Holds sign-in settings: which login flows are offered and, for two single sign-on failures
 * (expired session and session not found), whether to show a message and its title and text.
 */
namespace Welnodor.WebPortalClient.Internal
{
    internal sealed class LoginFlowConfig
    {
        public LoginFlow[] SupportedLoginFlows { get; set; }

        public bool ShowMessageIfSingleSignOnFailedBecauseSessionExpired { get; set; }

        public string SingleSignOnFailedBecauseSessionExpiredMessageTitle { get; set; }

        public string SingleSignOnFailedBecauseSessionExpiredMessage { get; set; }

        public bool ShowMessageIfSingleSignOnFailedBecauseSessionNotFound { get; set; }

        public string SingleSignOnFailedBecauseSessionNotFoundMessageTitle { get; set; }

        public string SingleSignOnFailedBecauseSessionNotFoundMessage { get; set; }
    }
}
