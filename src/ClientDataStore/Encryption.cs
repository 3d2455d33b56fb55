/*
 * Encrypts and decrypts strings with Windows DPAPI in the current user's scope, so only the same
 * user account can decrypt them. Text is encoded as UTF-8. Null or empty input maps to an empty
 * array, and an empty array decrypts back to an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Welnodor.WebPortalClient.ClientDataStore;

internal static class Encryption
{
    private const DataProtectionScope ProtectionScope = DataProtectionScope.CurrentUser;

    public static byte[] Encrypt(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return [];
        }

        return ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, ProtectionScope);
    }

    public static string Decrypt(byte[] value)
    {
        if (value is null || value.Length == 0)
        {
            return string.Empty;
        }

        var decrypted = ProtectedData.Unprotect(value, null, ProtectionScope);
        return Encoding.UTF8.GetString(decrypted);
    }
}
