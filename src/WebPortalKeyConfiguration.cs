using Welnodor.WebPortalClient.KeyProviders;
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Holds the key configurations for the WebPortal.
    /// </summary>
    public class WebPortalKeyConfiguration
    {
        /// <summary>
        /// Initializes a new <see cref="WebPortalKeyConfiguration"/> instance.
        /// </summary>
        /// <param name="sessionCertificates">The certificates for the session validation depending on the environment.</param>
        /// <param name="appInfoMessageKeys">The app infos message keys (RSA key pairs) depending on the environment for encryption and decryption of app info messages.</param>
        public WebPortalKeyConfiguration(Dictionary<WebPortalEnvironment, string[]> sessionCertificates, Dictionary<WebPortalEnvironment, AppInfoMessageKey> appInfoMessageKeys) : this(sessionCertificates, new Dictionary<WebPortalEnvironment, string[]>(), appInfoMessageKeys)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="WebPortalKeyConfiguration"/> instance.
        /// </summary>
        /// <param name="sessionCertificates">The certificates for the session validation depending on the environment.</param>
        /// <param name="licenseCertificates">The certificates for the license validation depending on the environment.</param>
        /// <param name="appInfoMessageKeys">The app infos message keys (RSA key pairs) depending on the environment for encryption and decryption of app info messages.</param>
        public WebPortalKeyConfiguration(Dictionary<WebPortalEnvironment, string[]> sessionCertificates, Dictionary<WebPortalEnvironment, string[]> licenseCertificates, Dictionary<WebPortalEnvironment, AppInfoMessageKey> appInfoMessageKeys)
        {
            // Session certificates and app info message keys are mandatory, but a null license map
            // becomes an empty one. The two-argument constructor always arrives here with an empty
            // license map. The dictionaries are stored as passed, not copied, so later changes
            // made by the caller show through these properties.
            SessionCertificates = sessionCertificates ?? throw new ArgumentNullException(nameof(sessionCertificates));
            LicenseCertificates = licenseCertificates ?? new Dictionary<WebPortalEnvironment, string[]>();
            AppInfoMessageKeys = appInfoMessageKeys ?? throw new ArgumentNullException(nameof(appInfoMessageKeys));
        }

        /// <summary>
        /// Gets the <see cref="WebPortalEnvironment"/>-specific certificates for the session validation.
        /// </summary>
        public Dictionary<WebPortalEnvironment, string[]> SessionCertificates { get; private set; }

        /// <summary>
        /// Gets the <see cref="WebPortalEnvironment"/>-specific certificates for the license validation.
        /// </summary>
        public Dictionary<WebPortalEnvironment, string[]> LicenseCertificates { get; private set; }

        /// <summary>
        /// Gets the <see cref="WebPortalEnvironment"/>-specific AppInfo message keys (RSA key pairs) for encryption and decryption of app info messages.
        /// </summary>
        public Dictionary<WebPortalEnvironment, AppInfoMessageKey> AppInfoMessageKeys { get; private set; }
    }
}
