/*
 * Drives the licence and case-order validation services of a full WebPortalClient against a
 * StandInServer whose licence endpoints answer 403. The tests check what is reported, which
 * requests reach the server, and that nothing is stored. Each test logs in through the helpers
 * here and builds a SoftwareLicenseContext from the client's config. It then inspects result
 * objects, ClientError events and server request counts. LicenceCaseOrderTests reuses StartServer
 * and LogInAsync in a collection that runs without parallelism. The upkeep test opens its own
 * store in a temp folder so it can place an expired active key before scheduling evaluation.
 */
using KernelSharedPage;
using PortalServer;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Services;

namespace Welnodor.WebPortalClient.Tests;

/// <summary>Licence request, active key, licence upkeep and case orders against the refusing licence server.</summary>
public class LicenceTests
{
    private const string User = "licence@example.invalid";

    internal static StandInServer StartServer() => StandInServer.Start(users: new[] { (User, "pw") });

    /// <summary>Logs the user in as LoginWindow and LoginViewModel hand the page's message on.</summary>
    internal static async Task<Account> LogInAsync(WebPortalClient client, StandInServer server)
    {
        // Initialization must succeed before a login message can be handed to the client.
        Assert.True(await client.InitializeAsync());
        var account = await TestClient.LogInAsync(client, server.CreateLoginMessageJson(User));
        Assert.NotNull(account);
        return account;
    }

    /// <summary>The context with the defaults WebPortalService.GetSoftwareLicenseAsync fills in.</summary>
    private static SoftwareLicenseContext Context(WebPortalClient client) => new("standard")
    {
        ClientId = client.ClientId,
        ApplicationName = client.WebPortalConfig.ApplicationName,
        ApplicationVersion = client.WebPortalConfig.ApplicationVersion,
        ApplicationCID = client.WebPortalConfig.ApplicationCID,
        VendorProductName = client.WebPortalConfig.VendorProductName,
        EngineBuild = client.WebPortalConfig.EngineBuild,
    };

    [Fact]
    public async Task A_licence_request_is_refused_by_the_licence_server_and_nothing_is_kept()
    {
        // The shared time page stays open for the whole test; the assertion below expects the
        // system-time evaluation to pass.
        using var page = SharedTimePage.Start();
        using var server = StartServer();
        using var test = TestClient.Start(server);
        var account = await LogInAsync(test.Client, server);
        var errors = new List<ClientErrorEventArgs>();
        // Subscribed after login, so only errors from the licence request are collected.
        test.Client.ClientError += (_, e) => errors.Add(e);

        // The refusal comes back as a result, not as a thrown exception.
        var result = await test.Client.LicenseService.RequestSoftwareLicenseAsync(Context(test.Client), new SoftwareLicenseOptions(), CancellationToken.None);

        Assert.True(result.SystemTimeEvaluationResult.IsValid);
        Assert.False(result.IsSuccess());
        Assert.Null(result.LicenseKey);
        Assert.Null(result.LicenseToken);
        Assert.False(result.UserLoginRequired);
        // The 403 from the keys endpoint is wrapped as FailedRequestException inside
        // FetchLicenseKeysFailedException. That same exception object is also raised through
        // ClientError.
        var refused = Assert.IsType<FetchLicenseKeysFailedException>(result.Exception);
        Assert.Contains("StatusCode=403", Assert.IsType<FailedRequestException>(refused.InnerException).Message);
        Assert.Equal("WebPortalClient.LicenseService.FetchLicenseKeysAsync", result.ErrorReportingAdditionalMessage);
        Assert.Contains(errors, e => e.Exception == refused);
        // One keys request and no token request: the token step is skipped once key fetching
        // fails.
        Assert.Equal(1, server.RequestCount("/licensing/licenses/keys"));
        Assert.Equal(0, server.RequestCount("/licensing/tokens"));
        // Nothing from the failed request is kept: no keys and no saved context for the account.
        Assert.Empty(test.Client.LicenseService.GetAllLicenseKeysForAccount(account.Id));
        Assert.False(test.Client.LicenseService.TryGetSoftwareLicenseContext(account.Id, out _));
    }

    [Fact]
    public async Task A_licence_request_without_a_logged_in_user_asks_for_login_and_sends_nothing()
    {
        using var page = SharedTimePage.Start();
        using var server = StartServer();
        using var test = TestClient.Start(server);
        // Initialized but never logged in, so there is no active account.
        Assert.True(await test.Client.InitializeAsync());

        var result = await test.Client.LicenseService.RequestSoftwareLicenseAsync(Context(test.Client), new SoftwareLicenseOptions(), CancellationToken.None);

        Assert.True(result.UserLoginRequired);
        Assert.False(result.IsSuccess());
        Assert.Null(result.Exception);
        // No request to /licensing reaches the server; the missing login is reported instead of an
        // exception.
        Assert.Equal(0, server.RequestCount("/licensing"));
    }

    [Fact]
    public async Task A_logged_in_user_has_no_active_licence_key()
    {
        using var server = StartServer();
        using var test = TestClient.Start(server);
        var account = await LogInAsync(test.Client, server);

        // A fresh login stores no licence key, so there is no active one.
        Assert.Null(test.Client.LicenseService.GetActiveLicenseKey(account.Id));
    }

    [Fact]
    public async Task Upkeep_removes_the_active_key_whose_expired_token_cannot_be_refreshed()
    {
        using var page = SharedTimePage.Start();
        using var server = StartServer();
        // A private store folder keeps the key placed below away from other tests; Removal deletes
        // the folder at the end.
        var folder = Directory.CreateTempSubdirectory("wpc-test");
        using var removeFolder = new Removal(() => folder.Delete(true));
        var config = TestClient.CreateConfig(server, folder.FullName);
        // A due time of 0 lets the first evaluation run without waiting.
        config.LicenseEvaluationDueTime = 0;
        // The host reports the stored token expired; it accepts no token.
        config.LicenseTokenValidationHandler = _ => (int)LicenseTokenValidationResult.TokenTimePeriodExpired;
        // The test keeps the provider so it can write the key into the same store the client uses.
        var provider = TestClient.OpenStore(config);
        // The client is given the provider opened above instead of opening its own store.
        using var client = new WebPortalClient(config, Logger.Ignore, new WebPortalAppInfo { MachineGuidL = "machine-l", MachineGuidN = "machine-n", MachineGuidHW = "machine-hw", MachineGuid = "machine" }, provider);
        var account = await LogInAsync(client, server);
        var context = Context(client);
        // Written after login because the key is tied to the account id.
        StoreActiveKey(provider, config.LicenseTokenValidationHandler, account.Id, context);
        var errors = new List<ClientErrorEventArgs>();
        // Evaluation runs off the test thread, so the list is locked both where handlers add to it
        // and where the test reads it.
        client.ClientError += (_, e) => { lock (errors) errors.Add(e); };
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        // raises the event.
        var checks = new TaskCompletionSource<SoftwareLicenseCheckRequiredEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.LicenseCheckRequired += (_, e) => checks.TrySetResult(e);

        // True means evaluation was scheduled; the work happens later, so the test waits for the
        // event.
        Assert.True(client.LicenseService.ScheduleLicenseEvaluation());

        var check = await checks.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The check names the expired token as its trigger and names the key it concerns.
        Assert.Equal(SoftwareLicenseCheckRequiredTrigger.ExpiredToken, check.TriggeredBy);
        Assert.Equal("TEST-KEY-1", check.LicenseKey);
        // The refresh reaches the licence server, whose 403 is reported (not as a login matter) before the key goes.
        Assert.Equal(1, server.RequestCount("/licensing/tokens/refresh"));
        lock (errors) Assert.Contains(errors, e => !e.IsCritical && e.UserId == account.UserId && e.Exception.ToString().Contains("StatusCode=403"));
        // After the refused refresh, the key is gone both as the active key and from the account's
        // key list.
        Assert.Null(client.LicenseService.GetActiveLicenseKey(account.Id));
        Assert.Empty(client.LicenseService.GetAllLicenseKeysForAccount(account.Id));
    }

    /// <summary>
    /// Deletes the temp folder on dispose; an IOException, such as from files still held open, is
    /// ignored.
    /// </summary>
    private sealed class Removal(Action remove) : IDisposable
    {
        public void Dispose() { try { remove(); } catch (IOException) { } }
    }

    /// <summary>
    /// Stores a key as the active one for the context, with an unsigned token that ran out in 2020
    /// (header {"alg":"none","typ":"JWT"}, payload {"exp":1600000000}, no signature).
    /// </summary>
    private static void StoreActiveKey(SQLiteRepositoryProvider provider, LicenseTokenValidationHandler handler, long accountId, SoftwareLicenseContext context)
    {
        var now = DateTimeOffset.UtcNow;
        // The licence and key stay valid for 30 more days, so the token is the only expired part
        // and the trigger must be ExpiredToken.
        var license = new License { Active = true, IssuedAt = now.AddDays(-1), NotBefore = now.AddDays(-1), Expires = now.AddDays(30) };
        var key = new LicenseKey(accountId, "TEST-KEY-1", license)
        {
            Expires = now.AddDays(30),
            Token = new LicenseToken("eyJhbGciOiJub25lIiwidHlwIjoiSldUIn0.eyJleHAiOjE2MDAwMDAwMDB9.", handler),
        };
        provider.LicenseKeyRepository.AddOrUpdate(key);
        // Fails the test here if the key cannot be made active for the context.
        Assert.True(provider.LicenseKeyRepository.AddOrUpdateActiveLicenseKey(accountId, context, key));
        provider.LicenseContextRepository.AddOrUpdate(accountId, context);
    }
}

/// <summary>
/// Case orders. CaseOrderValidationData numbers operations in a static counter that every new
/// WebPortalClient advances, so these run alone: a client started by a parallel test would make
/// the pending result look outdated.
/// </summary>
[CollectionDefinition(nameof(LicenceCaseOrderTests), DisableParallelization = true)]
[Collection(nameof(LicenceCaseOrderTests))]
public class LicenceCaseOrderTests
{
    /// <summary>
    /// A minimal open case order; each call makes new GUIDs, so no two orders share project or
    /// design ids.
    /// </summary>
    private static OpenCaseOrder CaseOrder() => new()
    {
        CaseInfo = CaseInfoBuilder.NewCaseInfo("import-1", "order-1").WithProjectGuid(Guid.NewGuid()).Create(),
        ProjectName = "project",
        DesignGuid = Guid.NewGuid(),
        ProductModeName = "standard",
    };

    /// <summary>
    /// Asks for approval of an open case and waits for the result handler. A request that fails at
    /// once may already have its final status when the call returns.
    /// </summary>
    private static async Task<CaseOrderValidationReport> OpenCaseAsync(WebPortalClient client)
    {
        // Completed from the result callback, which may run on another thread.
        var done = new TaskCompletionSource<CaseOrderValidationReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call returns a status at once and reports the final one through the callback; sent
        // tells whether the request was started.
        var status = client.CaseOrderValidationService.UpdateAndApproveOpenCaseOrder(CaseOrder(), new CaseOrderValidationContext(),
            s => done.TrySetResult(s.GetOpenCaseOrderValidationReport()), CancellationToken.None, out var sent);
        Assert.True(sent);
        var report = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The immediate status is either Pending or, for a request that failed at once, already
        // the final report status.
        Assert.Contains(status, new[] { CaseOrderValidationStatus.Pending, report.Status });
        return report;
    }

    [Fact]
    public async Task An_open_case_is_not_approved_without_an_active_licence_key()
    {
        using var server = LicenceTests.StartServer();
        using var test = TestClient.Start(server);
        await LicenceTests.LogInAsync(test.Client, server);

        var report = await OpenCaseAsync(test.Client);

        // Without an active key the check fails before any licence call, with the
        // InvalidOperationException wrapped in an AggregateException.
        Assert.Equal(CaseOrderValidationStatus.Exception, report.Status);
        Assert.Null(report.CaseOrderResult);
        var reason = Assert.IsType<InvalidOperationException>(Assert.IsType<AggregateException>(report.Exception).InnerException);
        Assert.Equal("The case order cannot be verified. No software license key found.", reason.Message);
        Assert.Equal(0, server.RequestCount("/licensing"));
    }

    [Fact]
    public async Task An_open_case_without_an_active_account_reports_the_missing_account()
    {
        using var server = LicenceTests.StartServer();
        using var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());

        // With no login there is no active account, and that, not the missing key, is what gets
        // reported.
        var report = await OpenCaseAsync(test.Client);

        Assert.Equal(CaseOrderValidationStatus.Exception, report.Status);
        var reason = Assert.IsType<InvalidOperationException>(Assert.IsType<AggregateException>(report.Exception).InnerException);
        Assert.Equal("The case order cannot be verified. An active account is required for this operation.", reason.Message);
    }
}
