using System;
using System.Security.Cryptography;
using System.Text;

namespace Welnodor.WebPortalClient.ClientDataStore
{
    internal static class Encryption
    {
        /// <summary>
        /// Protected data can only be decrypted by the same Windows user account.
        /// </summary>
        private const DataProtectionScope ProtectionScope = DataProtectionScope.CurrentUser;

        /// <summary>
        /// Encrypts the plaintext
        /// </summary>
        /// <param name="value">The plaintext</param>
        public static byte[] Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null and empty input both give an empty array, and Decrypt turns that back into
                // an empty string, so null is not preserved.
                return Array.Empty<byte>();
            }

            return ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, ProtectionScope);
        }

        /// <summary>
        /// Decrypts the provided encrypted data into a string
        /// </summary>
        /// <param name="value">The value to be decrypted</param>
        /// <returns>The plaintext version of the provided encyrpted data</returns>
        public static string Decrypt(byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }

            // Throws CryptographicException for data protected by another user or data that is
            // corrupted.
            var dataBytes = ProtectedData.Unprotect(value, null, ProtectionScope);
            return Encoding.UTF8.GetString(dataBytes);
        }
    }
}
