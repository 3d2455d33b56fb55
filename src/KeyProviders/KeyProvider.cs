/*
 * Supplies, for one chosen environment, the public keys used to check signatures and the app info
 * message key pair. The constructor takes that environment's base64 certificates, turns each into
 * an RSA public key with its validity window and keeps those that load. It then requires a message
 * key for the same environment. Callers later ask for all keys or only those whose window covers
 * an issue time.
 */
namespace Welnodor.WebPortalClient.KeyProviders
{
    using Microsoft.IdentityModel.Tokens;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Welnodor.WebPortalClient.Exceptions;

    public sealed class KeyProvider : IKeyProvider
    {
        private readonly List<PublicCertificate> _certificates;

        /// <summary>
        /// Public callers must always supply certificates for the environment; the allowance for an
        /// empty store is reachable only internally.
        /// </summary>
        public KeyProvider(Dictionary<WebPortalEnvironment, string[]> certificatesStore, Dictionary<WebPortalEnvironment, AppInfoMessageKey> appInfoMessageKeys, WebPortalEnvironment environment) : this(certificatesStore, appInfoMessageKeys, environment, false) 
        { 
        }

        internal KeyProvider(Dictionary<WebPortalEnvironment, string[]> certificatesStore, Dictionary<WebPortalEnvironment, AppInfoMessageKey> appInfoMessageKeys, WebPortalEnvironment environment, bool allowEmptyCertificateStore)
        {
            if (certificatesStore is null)
            {
                throw new ArgumentNullException(nameof(certificatesStore));
            }

            if (appInfoMessageKeys is null)
            {
                throw new ArgumentNullException(nameof(appInfoMessageKeys));
            }

            _certificates = new List<PublicCertificate>();
            // A missing or null entry throws here unless empty stores are allowed, in which case
            // no certificates are kept.
            if (!certificatesStore.TryGetValue(environment, out var base64Certificates) || base64Certificates is null)
            {
                if (!allowEmptyCertificateStore)
                {
                    throw new WebPortalClientConfigurationException($"Missing certificates for my.welnodor {environment} environment");
                }
            }

            if (base64Certificates is not null)
            {
                foreach (var base64Certificate in base64Certificates)
                {
                    // Certificates that fail to load are dropped without error, so a store holding
                    // only bad entries leaves the list empty even when empty stores are not
                    // allowed.
                    var certificate = new PublicCertificate(base64Certificate, out var valid);
                    if (valid)
                    {
                        // Lets the key's crypto factory cache signature providers so repeated
                        // verifications can reuse them.
                        certificate.SecurityKey.CryptoProviderFactory.CacheSignatureProviders = true;
                        _certificates.Add(certificate);
                    }
                }
            }

            // The message key is checked after the certificates, so a missing certificate entry is
            // reported first.
            if (!appInfoMessageKeys.TryGetValue(environment, out var appInfoMessageKey) || appInfoMessageKey is null)
            {
                throw new WebPortalClientConfigurationException($"Missing application message keys for my.welnodor {environment} environment");
            }

            this.AppInfoMessageKey = appInfoMessageKey;
        }

        public AppInfoMessageKey AppInfoMessageKey { get; private set; }

        IReadOnlyList<SecurityKey> IKeyProvider.GetPublicKeyCandidates(DateTime issuedAt)
        {
            // Both bounds are inclusive and the validity times are in UTC, while issuedAt is
            // compared as given without conversion.
            return _certificates.Where(certificate => issuedAt >= certificate.ValidFrom && issuedAt <= certificate.ValidUntil).Select(certificate => certificate.SecurityKey).ToList();
        }

        IReadOnlyList<SecurityKey> IKeyProvider.GetPublicKeys()
        {
            // Returns every loaded key, whatever its validity window.
            return _certificates.Select(certificate => certificate.SecurityKey).ToArray();
        }
    }

    internal sealed class PublicCertificate
    {
        /// <summary>
        /// Signals failure through valid instead of throwing; after a failure the properties keep
        /// their defaults.
        /// </summary>
        public PublicCertificate(string text, out bool valid)
        {
            try
            {
                // Line breaks are stripped first so that wrapped base64 text decodes.
                using (var x509Certificate2 = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(text.Replace("\n", string.Empty).Replace("\r", string.Empty))))
                {
                    var publicKey = x509Certificate2.GetPublicKey();
                    var rsa = RSA.Create();
                    // The raw public key bytes are imported as a PKCS#1 RSA public key; a
                    // certificate that is not RSA fails here and is marked invalid.
                    rsa.ImportRSAPublicKey(publicKey, out _);
                    // Validity times are converted to UTC so the lookup by issue time compares
                    // like with like.
                    this.ValidFrom = x509Certificate2.NotBefore.ToUniversalTime();
                    this.ValidUntil = x509Certificate2.NotAfter.ToUniversalTime();
                    this.SecurityKey = new RsaSecurityKey(rsa);
                    valid = true;
                }
            }
            catch
            {
                valid = false;
            }
        }

        public SecurityKey SecurityKey { get; }

        public DateTime ValidFrom { get; }

        public DateTime ValidUntil { get; }
    }
}
