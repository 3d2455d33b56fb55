/*
 * Generates a 2048-bit RSA key with a self-signed SHA-256 certificate, exported as base64. It also
 * builds app-info message keys and KeyProviders that cover only the Local environment.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DentalConfig.Crypto;
using Welnodor.WebPortalClient.KeyProviders;

namespace Welnodor.WebPortalClient.Tests;

/// <summary>An RSA key with a self-signed certificate, made for the test.</summary>
internal sealed class TestKeys
{
    public TestKeys()
    {
        Rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=test", Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity starts one day back, so small clock differences cannot make the certificate not
        // yet valid, and lasts thirty days.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // X509ContentType.Cert exports only the public certificate, without the private key; the
        // key itself stays available through Rsa.
        CertificateBase64 = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
    }

    public RSA Rsa { get; }

    public string CertificateBase64 { get; }

    /// <summary>
    /// Each call makes two independent EC keys: the full first key and only the public key of the
    /// second.
    /// </summary>
    public static AppInfoMessageKey NewAppInfoMessageKey() => new(ECKey.Generate(), ECKey.Generate().PublicKey);

    /// <summary>
    /// Each call returns a provider that trusts exactly the given certificates for Local, with a
    /// fresh app-info key.
    /// </summary>
    public static KeyProvider KeyProviderFor(params string[] certificates) => new(
        new Dictionary<WebPortalEnvironment, string[]> { [WebPortalEnvironment.Local] = certificates },
        new Dictionary<WebPortalEnvironment, AppInfoMessageKey> { [WebPortalEnvironment.Local] = NewAppInfoMessageKey() },
        WebPortalEnvironment.Local);
}
