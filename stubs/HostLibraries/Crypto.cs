// Stand-in for the host's DentalConfig.Crypto: elliptic-curve keys and ECDH encryption done with the
// .NET classes (P-256 agreement, SHA-256 key derivation, AES-CBC).
using System.Security.Cryptography;

namespace DentalConfig.Crypto
{
    /// <summary>A P-256 key: a key pair, or a public key only.</summary>
    public sealed class ECKey
    {
        private ECKey(ECParameters parameters)
        {
            Parameters = parameters;
        }

        internal ECParameters Parameters { get; }

        public bool HasPrivateKey => Parameters.D != null;

        public static ECKey Generate()
        {
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            return new ECKey(ecdh.ExportParameters(true));
        }

        public static ECKey FromSubjectPublicKeyInfo(byte[] publicKey)
        {
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(publicKey, out _);
            return new ECKey(ecdh.ExportParameters(false));
        }

        public static ECKey FromPkcs8PrivateKey(byte[] privateKey)
        {
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportPkcs8PrivateKey(privateKey, out _);
            return new ECKey(ecdh.ExportParameters(true));
        }

        public ECKey PublicKey => new(new ECParameters { Curve = Parameters.Curve, Q = Parameters.Q });

        public byte[] ExportSubjectPublicKeyInfo()
        {
            using var ecdh = ECDiffieHellman.Create(Parameters);
            return ecdh.ExportSubjectPublicKeyInfo();
        }

        internal ECDiffieHellman Create() => ECDiffieHellman.Create(Parameters);
    }

    /// <summary>Encrypts for a remote key with a key agreed by ECDH between the own private key and it.</summary>
    public sealed class ECDHCrypto
    {
        private readonly ECKey _ownKey;
        private ECKey? _remoteKey;

        private ECDHCrypto(ECKey ownKey)
        {
            _ownKey = ownKey;
        }

        public static ECDHCrypto Create(ECKey ownPrivateKey) => new(ownPrivateKey);

        /// <summary>A 16-byte IV derived from the time, so that both sides can compute it.</summary>
        public static byte[] CreateIVFromDateTime(DateTime time) =>
            SHA256.HashData(BitConverter.GetBytes(time.ToUniversalTime().Ticks))[..16];

        public ECDHCrypto WithRemoteKey(ECKey remotePublicKey)
        {
            _remoteKey = remotePublicKey;
            return this;
        }

        public byte[] Encrypt(byte[] data, byte[] iv)
        {
            using var aes = CreateAes();
            return aes.EncryptCbc(data, iv);
        }

        public byte[] Decrypt(byte[] cipher, byte[] iv)
        {
            using var aes = CreateAes();
            return aes.DecryptCbc(cipher, iv);
        }

        private Aes CreateAes()
        {
            if (_remoteKey == null)
            {
                throw new InvalidOperationException("No remote key given.");
            }

            using var own = _ownKey.Create();
            using var remote = _remoteKey.Create();
            var aes = Aes.Create();
            aes.Key = own.DeriveKeyFromHash(remote.PublicKey, HashAlgorithmName.SHA256);
            return aes;
        }
    }
}
