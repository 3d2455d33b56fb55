/*
 * Checks client start-up against a StandInServer. A successful InitializeAsync keeps legal
 * document links under the server's base URI. A fresh store has no accounts. A session certificate
 * from unrelated TestKeys makes initialization fail, raises ClientError and keeps no links.
 */
using PortalServer;

namespace Welnodor.WebPortalClient.Tests;

public class StartTests
{
    [Fact]
    public async Task The_client_starts_against_the_portal_and_keeps_its_signed_links()
    {
        using var server = StandInServer.Start();
        using var test = TestClient.Start(server);

        Assert.True(await test.Client.InitializeAsync());

        var legal = test.Client.GetLegalDocumentLinks();
        // Both links must begin with the server's base URI, the origin of the signed link message.
        Assert.StartsWith(server.BaseUri.ToString(), legal.CrownGenerationPrivacyNotice.ToString());
        Assert.StartsWith(server.BaseUri.ToString(), legal.CrownGenerationTermsAndConditions.ToString());
    }

    [Fact]
    public void A_fresh_store_has_no_accounts()
    {
        using var server = StandInServer.Start();
        using var test = TestClient.Start(server);

        Assert.Null(test.Client.GetActiveAccount());
        Assert.Empty(test.Client.GetAccountList());
    }

    [Fact]
    public async Task Links_signed_by_a_key_the_client_does_not_hold_are_refused_and_not_kept()
    {
        using var server = StandInServer.Start();
        // A newly generated certificate replaces the server's own as the only accepted session
        // certificate, so the server's signatures cannot be verified.
        using var test = TestClient.Start(server, sessionCertificate: new TestKeys().CertificateBase64);
        var errors = new List<ClientErrorEventArgs>();
        test.Client.ClientError += (_, e) => errors.Add(e);

        Assert.False(await test.Client.InitializeAsync());

        Assert.NotEmpty(errors);
        // The refused links leave the privacy notice link null rather than holding the server's
        // value.
        Assert.Null(test.Client.GetLegalDocumentLinks().CrownGenerationPrivacyNotice);
    }
}
