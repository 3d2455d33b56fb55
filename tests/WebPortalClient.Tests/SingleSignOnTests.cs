/*
 * Drives WebPortalClient.SingleSignOnService against a StandInServer that knows one user, after
 * first initializing the client. HandedOver builds single-sign-on options from a login message the
 * server itself creates, and can swap in a different access token. The tests then check the
 * account the client records, how often the server's ssoSession endpoint was called, and the
 * expired or not-found flags when a session cannot be used.
 */
using PortalServer;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Tests;

public class SingleSignOnTests
{
    private const string User = "sso@example.invalid";

    /// <summary>A live session of the stand-in, as another application would hand it over.</summary>
    private static LoginOptions HandedOver(StandInServer server, string accessToken = null)
    {
        // The server's login message JSON is parsed so that its access token and session UUID
        // describe a session the server actually holds.
        var live = JsonParser.Deserialize<LoginMessage>(server.CreateLoginMessageJson(User));
        return LoginOptions.SingleSignOn(o =>
        {
            // A non-null accessToken replaces the live one; the third test passes a random GUID
            // that the portal does not recognize.
            o.AccessToken = accessToken ?? live.AccessToken;
            o.SessionId = live.SessionUuid;
            o.SessionManagerUrl = server.BaseUri.ToString();
            o.Region = "eu";
        });
    }

    [Fact]
    public async Task A_handed_over_session_logs_the_user_in_with_a_session_of_type_sso()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());

        var result = await test.Client.SingleSignOnService.SingleSignOnAsync(HandedOver(server));

        Assert.True(result.IsSuccess(), result.Exception?.ToString());
        var account = test.Client.GetActiveAccount();
        Assert.Equal(User, account.UserId);
        Assert.True(account.IsLoggedIn());
        Assert.Equal("sso", account.SessionType);
        // Exactly one request shows the handed-over session was checked once through the
        // ssoSession call.
        Assert.Equal(1, server.RequestCount("ssoSession"));
    }

    [Fact]
    public async Task A_logged_in_sso_account_is_reused_and_a_logged_out_one_counts_as_expired()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());
        Assert.True((await test.Client.SingleSignOnService.SingleSignOnAsync(HandedOver(server))).IsSuccess());
        // These options name only the user and identity provider and carry no token, so success
        // can only come from the account already stored.
        var byUser = LoginOptions.SingleSignOn(o => { o.UserId = User; o.IdentityProvider = "welnodor"; });

        var again = await test.Client.SingleSignOnService.SingleSignOnAsync(byUser);

        Assert.True(again.IsSuccess(), again.Exception?.ToString());
        // The count stays at one and the list holds one account: the second call reuses the
        // logged-in account without asking the server again.
        Assert.Equal(1, server.RequestCount("ssoSession"));
        Assert.Single(test.Client.GetAccountList());

        // Without its session the account is known only by its last session type, "sso". (The
        // logout deletes the session here; its last step, clearing WebView2 cookies, runs only on Windows.)
        await test.Client.LogoutAccountAsync(test.Client.GetActiveAccount().Id);
        var afterLogout = await test.Client.SingleSignOnService.SingleSignOnAsync(byUser);

        Assert.False(afterLogout.IsLoggedIn);
        Assert.True(afterLogout.ExistingSessionAlreadyExpired);
        Assert.False(afterLogout.ExistingSessionNotFound);
    }

    [Fact]
    public async Task An_access_token_the_portal_does_not_know_gives_an_expired_session_and_no_account()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());
        var errors = new List<ClientErrorEventArgs>();
        test.Client.ClientError += (_, e) => errors.Add(e);

        // A fresh GUID as token keeps the session id and URL valid, so only the token is unknown
        // to the portal.
        var result = await test.Client.SingleSignOnService.SingleSignOnAsync(HandedOver(server, accessToken: Guid.NewGuid().ToString()));

        Assert.False(result.IsSuccess());
        Assert.True(result.ExistingSessionAlreadyExpired);
        Assert.False(result.ExistingSessionNotFound);
        Assert.Empty(errors); // reported hidden, not as a client error
        // A rejected token leaves no account behind in the store.
        Assert.Empty(test.Client.GetAccountList());
    }
}
