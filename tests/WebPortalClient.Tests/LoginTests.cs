/*
 * Covers login, token refresh, session end, logout, account switching and cross-application events
 * of WebPortalClient against a StandInServer. Most tests start a client with StartAsync and feed
 * it a login message made by the server. They then check accounts, the events collected by Record,
 * server request counts and the sessions read back from the store through StoredSessions. A second
 * client opened on the same store under another application name acts as a separate application.
 * The shutdown test builds its own config with short timer due times, to watch periodic refreshes
 * start and then stop.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using PortalServer;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Tests;

public class LoginTests
{
    private const string Ada = "ada@example.test";
    private const string Bob = "bob@example.test";
    /// <summary>
    /// Upper bound for every wait on events or conditions in these tests.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_user_logs_in_with_the_portal_login_message()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        using var test = await StartAsync(server);
        var events = Record(test.Client);

        // Goes through the login form endpoint to get the message the page would produce, instead
        // of asking the server to create it.
        var account = await TestClient.LogInAsync(test.Client, await PostLoginFormAsync(server, Ada, "pw"));

        Assert.True(account!.IsLoggedIn());
        var active = test.Client.GetActiveAccount();
        Assert.Equal(account.Id, active!.Id);
        Assert.Equal(Ada, active.UserId);
        Assert.Equal(Ada, active.Details.EMailAddress);
        Assert.Equal(Ada, active.Details.FirstName);
        // Order() sorts the names, so only which events fired is checked, not the order they came
        // in.
        Assert.Equal(new[] { "active", "added", "loggedIn" }, events.Order());
    }

    [Fact]
    public async Task A_login_message_with_a_foreign_signature_or_another_refresh_token_is_refused()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        using var test = await StartAsync(server);
        var events = Record(test.Client);
        // Signing credentials from a newly generated key pair the client has no certificate for.
        var foreignKey = new SigningCredentials(new RsaSecurityKey(new TestKeys().Rsa), SecurityAlgorithms.RsaSha256);

        var foreign = JObject.Parse(server.CreateLoginMessageJson(Ada));
        // The payload is kept as it is and re-signed with the foreign key, so only the signature
        // differs.
        var payload = new JwtSecurityTokenHandler().ReadJwtToken((string)foreign["sessionJwt"]).Payload;
        foreign["sessionJwt"] = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(foreignKey), payload));
        var otherRefreshToken = JObject.Parse(server.CreateLoginMessageJson(Ada));
        // Only the refresh token is replaced; the rest of the message still comes from the server.
        otherRefreshToken["refreshToken"] = Guid.NewGuid().ToString();

        Assert.Null(await TestClient.LogInAsync(test.Client, foreign.ToString()));
        Assert.Null(await TestClient.LogInAsync(test.Client, otherRefreshToken.ToString()));

        // Neither refused message leaves an account behind, and each raises only
        // AccountLoginFailed.
        Assert.Empty(test.Client.GetAccountList());
        Assert.Equal(new[] { "loginFailed", "loginFailed" }, events);
    }

    [Fact]
    public async Task Authentication_info_refreshes_a_token_near_its_end_and_stores_the_new_one()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        using var test = await StartAsync(server);
        var account = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Ada));

        var info = await test.Client.GetAuthenticationInfoAsync();
        Assert.Equal(Ada, info!.UserId);
        Assert.Equal(account!.Session.AccessToken, info.AccessToken);
        // The first token is far from its end, so no refresh request is made.
        Assert.Equal(0, server.RequestCount("/refreshToken"));

        // A short lifetime makes the next issued token count as near its end.
        server.AccessTokenLifetime = TimeSpan.FromMinutes(2);
        // Logging the same user in again gives the active account a session with the short-lived
        // token.
        await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Ada));
        var stale = test.Client.GetActiveAccount()!.Session.AccessToken;

        info = await test.Client.GetAuthenticationInfoAsync();

        Assert.Equal(1, server.RequestCount("/refreshToken"));
        Assert.NotEqual(stale, info!.AccessToken);
        // The refreshed token is what the store file holds, read through a separate connection.
        Assert.Equal(info.AccessToken, StoredSessions(test, account.Id).Single().AccessToken);
    }

    [Fact]
    public async Task A_session_the_portal_ended_logs_the_account_out_and_a_terminated_one_is_logged_out_as_terminated()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw"), (Bob, "pw") });
        using var test = await StartAsync(server);
        using var otherApplication = OpenOtherApplication(test);
        var loggedOut = new List<AccountLoggedOutEventArgs>();
        test.Client.AccountLoggedOut += (_, e) => loggedOut.Add(e);
        var heard = new TaskCompletionSource<AccountLoggedOutEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the terminated case completes this source; the earlier expiry logout is ignored
        // here.
        otherApplication.AccountLoggedOut += (_, e) => { if (e.Trigger == LogoutTrigger.SessionTerminated) heard.TrySetResult(e); };
        server.AccessTokenLifetime = TimeSpan.FromMinutes(2);

        var ada = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Ada));
        // Once the server ends the session, the client's next token check fails, and the account
        // is logged out with ExpiredOrInvalidSession.
        server.ExpireSession(ada!.SessionUuid);
        Assert.Null(await test.Client.GetAuthenticationInfoAsync());
        Assert.False(test.Client.GetAccount(ada.Id)!.IsLoggedIn());
        Assert.Equal(LogoutTrigger.ExpiredOrInvalidSession, Assert.Single(loggedOut).Trigger);

        // Terminated: the session is marked terminating and its account logged out with the
        // portal's message. This instance's own AccountLoggedOut follows the Windows-only cookie
        // clearing, so the logout is observed as another application on the store sees it.
        var bob = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Bob));
        // The server's message travels with the termination and must reach the other application's
        // event.
        server.TerminateSession(bob!.SessionUuid, "ended by the administrator");
        Assert.Null(await test.Client.GetAuthenticationInfoAsync());
        Assert.False(test.Client.GetAccount(bob.Id)!.IsLoggedIn());
        // The terminated session is deleted from the store, not just marked.
        Assert.Empty(StoredSessions(test, bob.Id));
        var e = await heard.Task.WaitAsync(Wait);
        Assert.Equal(bob.Id, e.AccountId);
        Assert.Equal("ended by the administrator", e.ServerMessage);
    }

    [Fact]
    public async Task Logging_out_tells_the_portal_and_removes_the_sessions()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        using var test = await StartAsync(server);
        var account = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Ada));

        // On Windows the browser's cookies are cleared next and AccountLoggedOut follows; that
        // step needs WPF's Application.Current and does not run here.
        await test.Client.LogoutAccountAsync(account!.Id);

        // Exactly one logout call reaches the portal.
        Assert.Equal(1, server.RequestCount("/logout"));
        Assert.False(test.Client.GetAccount(account.Id)!.IsLoggedIn());
        // The logged-out account also stops being the active one.
        Assert.Null(test.Client.GetActiveAccount());
        Assert.Empty(StoredSessions(test, account.Id));
    }

    [Fact]
    public async Task Accounts_are_switched_and_removed()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw"), (Bob, "pw") });
        using var test = await StartAsync(server);
        var ada = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Ada));
        var bob = await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(Bob));
        var changed = new List<ActiveAccountChangedEventArgs>();
        var removed = new List<AccountRemovedEventArgs>();
        test.Client.ActiveAccountChanged += (_, e) => changed.Add(e);
        test.Client.AccountRemoved += (_, e) => removed.Add(e);

        // The handlers were subscribed after both logins, so the single change event is this
        // switch itself.
        test.Client.ActivateAccount(ada!.Id);
        Assert.Equal(ada.Id, test.Client.GetActiveAccount()!.Id);
        Assert.Equal(ada.Id, Assert.Single(changed).NewActiveAccount.Id);

        // Removing the active account throws; the inactive one can be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Client.RemoveAccountAsync(ada.Id));
        await test.Client.RemoveAccountAsync(bob!.Id);

        Assert.Equal(bob.Id, Assert.Single(removed).AccountId);
        // After removal the second user is no longer found by user id, and the first user's
        // account is the only one left.
        Assert.Null(test.Client.GetAccount(Bob, "welnodor"));
        Assert.Equal(ada.Id, test.Client.GetAccount(Ada, "welnodor")!.Id);
        Assert.Equal(ada.Id, Assert.Single(test.Client.GetAccountList()).Id);
    }

    [Fact]
    public async Task Another_application_on_the_same_store_hears_of_the_login_though_a_handler_of_an_earlier_event_throws()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        using var first = await StartAsync(server);
        using var second = OpenOtherApplication(first);
        var heard = new TaskCompletionSource<AccountLoggedInEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This handler throws on AccountAdded, which comes before AccountLoggedIn; the test shows
        // the later event still reaches the second client.
        second.AccountAdded += (_, _) => throw new InvalidOperationException("a failing handler of the host");
        second.AccountLoggedIn += (_, e) => heard.TrySetResult(e);

        var account = await TestClient.LogInAsync(first.Client, server.CreateLoginMessageJson(Ada));

        var e = await heard.Task.WaitAsync(Wait);
        // The event carries the first client's id and the new account's id, so it came from the
        // other application.
        Assert.Equal(first.Client.ClientId, e.ClientId);
        Assert.Equal(account!.Id, e.AccountId);
    }

    [Fact]
    public async Task After_shut_down_the_session_evaluation_stops_and_the_store_opens_again()
    {
        using var server = StandInServer.Start(users: new[] { (Ada, "pw") });
        var folder = Directory.CreateTempSubdirectory("wpc-test").FullName;
        var config = TestClient.CreateConfig(server, folder);
        // Short due times make the session timer run repeatedly, so refreshes show up within the
        // wait.
        config.SessionTimerDefaultDueTime = 1;
        config.SessionTimerDueTimeAfterAccountLoginStateChanged = 1;
        // A short token lifetime makes each evaluation refresh the token.
        server.AccessTokenLifetime = TimeSpan.FromMinutes(2);
        var client = TestClient.Open(config);
        Assert.True(await client.InitializeAsync());
        var account = await TestClient.LogInAsync(client, server.CreateLoginMessageJson(Ada));
        // Two refreshes show the periodic evaluation is running before the client is disposed.
        await WaitUntilAsync(() => server.RequestCount("/refreshToken") >= 2);

        client.Dispose();
        var refreshes = server.RequestCount("/refreshToken");
        await Task.Delay(TimeSpan.FromSeconds(2)); // two evaluation intervals
        Assert.Equal(refreshes, server.RequestCount("/refreshToken"));

        // A disposed client cannot be initialized again, yet its store opens for a new client,
        // which still has the active account.
        Assert.False(await client.InitializeAsync());
        var reopened = TestClient.Open(config);
        Assert.Equal(account!.Id, reopened.GetActiveAccount()!.Id);
        reopened.Dispose();
        // Cleanup is best effort; a file still locked leaves the folder in place.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    // ---------------------------------------------------------------- helpers

    private static async Task<TestClient> StartAsync(StandInServer server)
    {
        var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());
        return test;
    }

    /// <summary>
    /// A client of another application on the same store file (clients of one application at one
    /// install path share a client id, and a client skips its own events).
    /// </summary>
    private static WebPortalClient OpenOtherApplication(TestClient test)
    {
        // Same server and same store folder as the first client; only the application name
        // differs.
        var config = TestClient.CreateConfig(test.Server, Path.GetDirectoryName(test.StorePath));
        config.ApplicationName = "OtherApplication";
        return TestClient.Open(config);
    }

    /// <summary>The login page's form post, answered with the login message the page would post to LoginWindow.</summary>
    private static async Task<string> PostLoginFormAsync(StandInServer server, string user, string password)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, server.LoginUri)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = password })
        };
        // The form post asks for JSON, and the body read back is passed on as the login message.
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(request);
        // A failed form post stops the test here rather than later at login.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Handlers keep appending to the returned list, so callers read it after the actions they
    /// test.
    /// </summary>
    private static List<string> Record(WebPortalClient client)
    {
        var events = new List<string>();
        client.AccountAdded += (_, _) => events.Add("added");
        client.AccountLoggedIn += (_, _) => events.Add("loggedIn");
        client.ActiveAccountChanged += (_, _) => events.Add("active");
        client.AccountLoginFailed += (_, _) => events.Add("loginFailed");
        return events;
    }

    /// <summary>The sessions of an account as the store file holds them, read through a second connection.</summary>
    private static IReadOnlyList<Session> StoredSessions(TestClient test, long accountId)
    {
        using var store = TestClient.OpenStore(test.Config);
        return store.SessionRepository.FindAllByAccount(accountId);
    }

    /// <summary>
    /// Polls every 50 ms until the condition holds, failing the test once Wait has passed.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }
}
