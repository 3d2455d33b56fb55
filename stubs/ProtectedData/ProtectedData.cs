// A stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) for runs on Linux,
// referenced by the tests and the example only; on Windows the real assembly is used.
// Data is encrypted with AES-256-GCM under a random per-user key kept in a file in the user's home
// (~/.local/share/ProtectedDataStandIn/key-<scope>.bin, mode 0600). The optional entropy is bound as
// associated data. Layout: "PDS" + version byte, 12-byte nonce, 16-byte tag, ciphertext.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly byte[] Prefix = { (byte)'P', (byte)'D', (byte)'S', 1 };
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;
    private static readonly Lazy<byte[]> CurrentUserKey = new(() => LoadOrCreateKey("key-currentuser.bin"));
    /// <summary>
    /// The LocalMachine key is kept under the current user's home just like the CurrentUser one, so
    /// other accounts on the same machine cannot unprotect LocalMachine data; with the real DPAPI,
    /// any user of the machine can unprotect data protected with LocalMachine scope.
    /// </summary>
    private static readonly Lazy<byte[]> LocalMachineKey = new(() => LoadOrCreateKey("key-localmachine.bin"));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var result = new byte[Prefix.Length + NonceSize + TagSize + userData.Length];
        Prefix.CopyTo(result, 0);
        var nonce = result.AsSpan(Prefix.Length, NonceSize);
        var tag = result.AsSpan(Prefix.Length + NonceSize, TagSize);
        var cipher = result.AsSpan(Prefix.Length + NonceSize + TagSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        int header = Prefix.Length + NonceSize + TagSize;
        if (encryptedData.Length < header || !encryptedData.AsSpan(0, Prefix.Length).SequenceEqual(Prefix))
            throw new CryptographicException("The data is invalid.");
        var nonce = encryptedData.AsSpan(Prefix.Length, NonceSize);
        var tag = encryptedData.AsSpan(Prefix.Length + NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(header);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(KeyFor(scope), TagSize);
        aes.Decrypt(nonce, cipher, tag, plain, optionalEntropy); // AuthenticationTagMismatchException : CryptographicException
        return plain;
    }

    private static byte[] KeyFor(DataProtectionScope scope) => scope switch
    {
        DataProtectionScope.CurrentUser => CurrentUserKey.Value,
        DataProtectionScope.LocalMachine => LocalMachineKey.Value,
        _ => throw new ArgumentOutOfRangeException(nameof(scope)),
    };

    private static byte[] LoadOrCreateKey(string fileName)
    {
        // This stub refuses to run on Windows, whereas the real ProtectedData works only on
        // Windows and throws PlatformNotSupportedException on other systems.
        if (OperatingSystem.IsWindows()) // keeps CA1416 quiet; on Windows the real DPAPI assembly is used
            throw new PlatformNotSupportedException("ProtectedData stand-in is for Linux only.");
        string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(baseDir))
            throw new CryptographicException("ProtectedData stand-in: cannot determine the user's home directory.");
        string dir = Path.Combine(baseDir, ".local", "share", "ProtectedDataStandIn");
        string path = Path.Combine(dir, fileName);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string temp = Path.Combine(dir, $"{fileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                };
                using (var stream = new FileStream(temp, options))
                {
                    stream.Write(RandomNumberGenerator.GetBytes(KeySize));
                    stream.Flush(flushToDisk: true);
                }
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite); // in case of umask quirks
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first; use theirs.
            }
            finally
            {
                File.Delete(temp);
            }
        }
        byte[] key = File.ReadAllBytes(path);
        if (key.Length != KeySize)
            throw new CryptographicException($"ProtectedData stand-in: key file '{path}' is corrupt.");
        return key;
    }
}
