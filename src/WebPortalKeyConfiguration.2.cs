using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

using Welnodor.WebPortalClient.KeyProviders;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Configuration class representing the certificates and app info message keys per environment.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// Throws <see cref="ArgumentNullException"/> if the given certificates or app info message
    /// keys are null.
    /// </exception>
    public class WebPortalKeyConfiguration
    {
        public WebPortalKeyConfiguration(
            Dictionary<WebPortalEnvironment, string[]> certificates,
            Dictionary<WebPortalEnvironment, AppInfoMessageKey> appInfoMessageKeys)
        {
            // Both dictionaries are kept as given and not copied, so later changes by the caller
            // show through these properties.
            Certificates = certificates ?? throw new ArgumentNullException(nameof(certificates));
            AppInfoMessageKeys = appInfoMessageKeys ?? throw new ArgumentNullException(nameof(appInfoMessageKeys));
        }
        /// <summary>
        /// The private setters fix the references after construction, but the dictionaries
        /// themselves stay mutable.
        /// </summary>
        public Dictionary<WebPortalEnvironment, string[]> Certificates { get; private set; }
        public Dictionary<WebPortalEnvironment, AppInfoMessageKey> AppInfoMessageKeys { get; private set; }
    }
}
