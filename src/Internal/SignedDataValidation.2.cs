/*
 * Checks a detached signature over a byte array against public keys from a key provider, trying
 * each configured algorithm with each key. The public Verify fans out through three private
 * overloads (key list, single key, then single key with one algorithm) and stops at the first
 * match.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Welnodor.WebPortalClient.KeyProviders;
using Microsoft.IdentityModel.Tokens;

namespace Welnodor.WebPortalClient.Internal
{
    internal sealed class SignedDataValidation
    {
        public static string[] DefaultAlgorithms { get; } = new string[]
            {
                SecurityAlgorithms.RsaSha256,
                SecurityAlgorithms.RsaSha512
            };

        private readonly IKeyProvider _keyProvider;

        private readonly string[] _algorithms;

        public SignedDataValidation(IKeyProvider keyProvider, string[] algorithms)                        
        {
            _keyProvider = keyProvider;
            _algorithms = algorithms;
        }

        public bool Verify(byte[] data, byte[] signature)
        {
            // Keys the provider offers as candidates for the current UTC time are tried first; the
            // full key set is fetched and tried only if none of them verifies, because || stops at
            // the first true.
            return
                Verify(data, signature, _keyProvider.GetPublicKeyCandidates(DateTime.UtcNow), _algorithms) ||
                Verify(data, signature, _keyProvider.GetPublicKeys(), _algorithms);
        }

        private static bool Verify(byte[] data, byte[] signature, IReadOnlyList<SecurityKey> keys, IReadOnlyList<string> algorithms)
        {
            foreach (var key in keys)
            {
                if (Verify(data, signature, key, algorithms))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Verify(byte[] data, byte[] signature, SecurityKey key, IReadOnlyList<string> algorithms)
        {
            foreach (var algo in algorithms)
            {
                if (Verify(data, signature, key, algo))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Verify(byte[] data, byte[] signature, SecurityKey key, string algorithm)
        {
            // Any exception from creating the provider or from verifying is not caught here and
            // passes out of the public Verify.
            return key.CryptoProviderFactory.CreateForVerifying(key, algorithm).Verify(data, signature);
        }
    }
}
