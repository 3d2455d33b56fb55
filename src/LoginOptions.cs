/*
 * Holds settings for one login attempt. Each factory method fixes the login flow and hands the
 * same instance to an optional callback typed as that flow's options interface, so callers
 * configure it through the interface they were given.
 */
using System;
#nullable enable

namespace Welnodor.WebPortalClient
{
    public class LoginOptions : IDefaultLoginOptions, ISingleSignOnLoginOptions
    {
        /// <summary>
        /// Private, so instances only come from Default or SingleSignOn.
        /// </summary>
        private LoginOptions(LoginFlow loginFlow)
        {
            LoginFlow = loginFlow;
        }

        public LoginFlow LoginFlow { get; set; }
        public string? UserId { get; set; }
        public string? IdentityProvider { get; set; }
        public bool? ForceShowLoginWindowEvenIfLoggedIn { get; set; }
        public bool PreferLoginWithLastLoggedOutActiveAccount { get; set; }
        public string? LoginWindowTitle { get; set; }

        public bool? EnforceValidRefreshTokenForCloudConnectionMode { get; set; }
        public string? AccessToken { get; set; }
        public string? SessionId { get; set; }
        public string? SessionManagerUrl { get; set; }
        public string? Region { get; set; }
        /// <summary>
        /// The Has properties treat null and empty strings alike.
        /// </summary>
        public bool HasUserId => !string.IsNullOrEmpty(UserId);
        public bool HasIdentityProvider => !string.IsNullOrEmpty(IdentityProvider);
        public bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);
        public bool HasSessionId => !string.IsNullOrEmpty(SessionId);
        public bool HasSessionManagerUrl => !string.IsNullOrEmpty(SessionManagerUrl);
        public bool HasRegion => !string.IsNullOrEmpty(Region);
        internal bool SkipLock { get; set; }

        public static LoginOptions Default(Action<IDefaultLoginOptions>? configure = null)
        {
            var options = new LoginOptions(LoginFlow.Default);

            // A null callback leaves every optional setting at its default.
            configure?.Invoke(options);

            return options;
        }

        public static LoginOptions SingleSignOn(Action<ISingleSignOnLoginOptions>? configure = null)
        {
            var options = new LoginOptions(LoginFlow.SingleSignOn);

            configure?.Invoke(options);

            return options;
        }
    }
}
