/*
 * Checks a signature over raw bytes using keys from an IKeyProvider. Each key is tried with each
 * configured algorithm, and the check succeeds at the first combination that verifies.
 */
using System;
using System.Collections.Generic;
using Welnodor.WebPortalClient.KeyProviders;
using Microsoft.IdentityModel.Tokens;

namespace Welnodor.WebPortalClient.Internal
{
    internal sealed class SignedDataValidation
    {
        private readonly IKeyProvider _keyProvider;

        private readonly String[] _algorithms;

        /// <summary>
        /// The default algorithm list is RSA with SHA-256 followed by RSA with SHA-512.
        /// </summary>
        public static String[] DefaultAlgorithms { get; } = new[]
        {
            SecurityAlgorithms.RsaSha256,
            SecurityAlgorithms.RsaSha512
        };

        public SignedDataValidation(IKeyProvider keyProvider, String[] algorithms)
        {
            _keyProvider = keyProvider;
            _algorithms = algorithms;
        }

        public Boolean Verify(Byte[] data, Byte[] signature)
        {
            // Candidate keys for the current UTC time are tried first. Because the operator
            // short-circuits, the full key list is fetched and tried only if no candidate
            // verifies.
            return Verify(data, signature, _keyProvider.GetPublicKeyCandidates(DateTime.UtcNow), _algorithms) ||
                   Verify(data, signature, _keyProvider.GetPublicKeys(), _algorithms);
        }

        private static Boolean Verify(Byte[] data, Byte[] signature, IReadOnlyList<SecurityKey> keys,
            IReadOnlyList<String> algorithms)
        {
            // An empty key list, or an empty algorithm list, makes this return false.
            foreach (var key in keys)
            {
                if (Verify(data, signature, key, algorithms))
                {
                    return true;
                }
            }

            return false;
        }

        private static Boolean Verify(Byte[] data, Byte[] signature, SecurityKey key, IReadOnlyList<String> algorithms)
        {
            foreach (var algorithm in algorithms)
            {
                if (Verify(data, signature, key, algorithm))
                {
                    return true;
                }
            }

            return false;
        }

        private static Boolean Verify(Byte[] data, Byte[] signature, SecurityKey key, String algorithm)
        {
            return key.CryptoProviderFactory.CreateForVerifying(key, algorithm).Verify(data, signature);
        }
    }
}
