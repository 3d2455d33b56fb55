/*
 * Checks that ApiLinksValidation accepts a link table whose signature was made over a JSON text of
 * the links, and rejects it after one link changes. The signed text lists the keys alphabetically
 * while the dictionary was filled in another order. Acceptance therefore shows that insertion
 * order does not decide the signed bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Tests;

public class LinksSignatureTests
{
    [Fact]
    public void Links_signed_with_a_known_key_are_accepted_and_a_changed_link_is_refused()
    {
        var keys = new TestKeys();
        var links = new Dictionary<string, string> { ["userDetails"] = "http://127.0.0.1:1/userDetails", ["links"] = "http://127.0.0.1:1/links" };
        var signed = "{\"links\":\"http://127.0.0.1:1/links\",\"userDetails\":\"http://127.0.0.1:1/userDetails\"}";
        var signature = Convert.ToBase64String(keys.Rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var keyProvider = TestKeys.KeyProviderFor(keys.CertificateBase64);

        Assert.True(new ApiLinksValidation(links, signature, keyProvider).Succeeded);

        // Changing one port changes the rebuilt text, so the same signature no longer matches and
        // EnsureSucceeded throws.
        links["userDetails"] = "http://127.0.0.1:2/userDetails";
        var changed = new ApiLinksValidation(links, signature, keyProvider);
        Assert.False(changed.Succeeded);
        Assert.Throws<Welnodor.WebPortalClient.Exceptions.ValidationException>(changed.EnsureSucceeded);
    }
}
