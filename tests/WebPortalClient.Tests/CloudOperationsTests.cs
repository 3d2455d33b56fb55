/*
 * These tests run the client's cloud-operation and one-time-secret calls against a StandInServer,
 * which is seeded with users, operations, credits and secrets, and can count the requests it
 * receives. Most tests start the server, start a TestClient, initialize it and log in through
 * StartLoggedInAsync, then check the result objects. Some tests also collect the client's
 * ClientError events to check how many were raised and how they are flagged. The last test skips
 * the login and checks that nothing reaches the server.
 */
using PortalServer;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Tests;

public class CloudOperationsTests
{
    private const string User = "cloud@example.invalid";
    /// <summary>
    /// This is only the serial passed to GetTotalCreditsAsync; the totals read back are the credits
    /// given to User with GiveCredits.
    /// </summary>
    private const string Serial = "12345678";

    /// <summary>Starts the client, logs the user in as LoginWindow hands the page's message on.</summary>
    private static async Task<TestClient> StartLoggedInAsync(StandInServer server)
    {
        var test = TestClient.Start(server);
        test.Config.GetLicenseCheckData = () => "license-check-data";
        Assert.True(await test.Client.InitializeAsync());
        // CreateLoginMessageJson builds the message the login page would pass on for User, and a
        // non-null result from LogInAsync means the login took.
        Assert.NotNull(await TestClient.LogInAsync(test.Client, server.CreateLoginMessageJson(User)));
        return test;
    }

    [Fact]
    public async Task The_status_lists_the_portals_operations_with_their_flags()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") },
            operations: new[] { new CloudOperationSpec("design", true, false, 30), new CloudOperationSpec("mill", false, true, 5) });
        using var test = await StartLoggedInAsync(server);

        var status = await test.Client.CloudOperations.GetStatusAsync(CancellationToken.None);

        Assert.True(status.IsSuccess(), status.Exception?.ToString());
        Assert.True(status.CloudEnabled);
        // Assert.Collection requires exactly these two operations, in the order they were seeded.
        Assert.Collection(status.Operations,
            o => Assert.Equal(("design", true, false, 30), (o.OperationId, o.IsAllowed, o.IsHidden, o.ExpectedDuration)),
            o => Assert.Equal(("mill", false, true, 5), (o.OperationId, o.IsAllowed, o.IsHidden, o.ExpectedDuration)));
    }

    [Fact]
    public async Task An_unpaid_operation_exceeds_the_quota_and_a_paid_one_is_created_and_charged()
    {
        // No credits are given here, so the first create has nothing to pay with.
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = await StartLoggedInAsync(server);
        var cloud = test.Client.CloudOperations;
        var errors = new List<ClientErrorEventArgs>();
        test.Client.ClientError += (_, e) => errors.Add(e);

        var unpaid = await cloud.CreateOperationAsync("design", 2, "CloudRPC", "use-case", "reason", CancellationToken.None);
        Assert.False(unpaid.IsSuccess());
        Assert.True(unpaid.QuotaExceeded);
        Assert.False(unpaid.UserLoginRequired);
        // The failed create raises exactly one ClientError, marked as a cloud operation that is
        // out of quota and not critical.
        var error = Assert.Single(errors);
        Assert.True(error.IsCloudOperation && error.IsCloudOperationOutOfQuota && !error.IsCritical);

        server.GiveCredits(User, 5);
        var paid = await cloud.CreateOperationAsync("design", 2, "CloudRPC", "use-case", "reason", CancellationToken.None);
        Assert.True(paid.IsSuccess(), paid.Exception?.ToString());
        Assert.True(Guid.TryParse(paid.OperationUuid, out _));
        // The expected 3 is the 5 credits given minus the 2 passed to CreateOperationAsync: 5 − 2
        // = 3.
        Assert.Equal(3, (await cloud.GetTotalCreditsAsync(Serial, CancellationToken.None)).TotalCredits);
    }

    [Fact]
    public async Task The_credits_are_zero_until_the_user_is_given_some()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = await StartLoggedInAsync(server);

        var none = await test.Client.CloudOperations.GetTotalCreditsAsync(Serial, CancellationToken.None);
        Assert.True(none.IsSuccess(), none.Exception?.ToString());
        Assert.Equal(0, none.TotalCredits);

        // A fractional amount checks that credits come back unrounded as 12.5.
        server.GiveCredits(User, 12.5);
        Assert.Equal(12.5, (await test.Client.CloudOperations.GetTotalCreditsAsync(Serial, CancellationToken.None)).TotalCredits);
    }

    [Fact]
    public async Task A_secret_is_consumed_once_with_its_content_and_dates()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        using var test = await StartLoggedInAsync(server);
        var uuid = Guid.NewGuid().ToString();
        // A fixed UTC time lets CreatedAt and ExpiresAt be compared exactly with what the server
        // was given.
        var createdAt = new DateTimeOffset(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var errors = new List<ClientErrorEventArgs>();
        test.Client.ClientError += (_, e) => errors.Add(e);
        server.PutSecret(uuid, "{\"name\":\"value\"}", createdAt, createdAt.AddHours(1));

        // The secret's JSON content is deserialized into the requested type, here a string
        // dictionary.
        var first = await test.Client.OneTimeSecretStore.ConsumeSecretAsync<Dictionary<string, string>>(uuid, CancellationToken.None);
        Assert.True(first.IsSuccess(), first.Exception?.ToString());
        Assert.Equal("value", first.Secret["name"]);
        Assert.Equal(createdAt, first.CreatedAt);
        Assert.Equal(createdAt.AddHours(1), first.ExpiresAt);

        var again = await test.Client.OneTimeSecretStore.ConsumeSecretAsync<Dictionary<string, string>>(uuid, CancellationToken.None);
        Assert.False(again.IsSuccess());
        Assert.Null(again.Secret);
        // A second consume of the same uuid fails with status 410, surfaced as a
        // FailedRequestException whose message contains the code.
        Assert.Contains("410", Assert.IsType<FailedRequestException>(again.Exception).Message);
        // Only the failed second consume raised a ClientError, and it is not critical; the
        // successful first consume raised none.
        Assert.False(Assert.Single(errors).IsCritical);
    }

    [Fact]
    public async Task Without_a_logged_in_account_no_operation_is_sent_and_a_login_is_asked_for()
    {
        using var server = StandInServer.Start(users: new[] { (User, "pw") });
        // No login happens in this test, so the client has no active account.
        using var test = TestClient.Start(server);
        Assert.True(await test.Client.InitializeAsync());

        var result = await test.Client.CloudOperations.CreateOperationAsync("design", 1, "CloudRPC", "", "", CancellationToken.None);

        Assert.True(result.UserLoginRequired);
        Assert.IsType<CreateCloudOperationAbortedException>(result.Exception);
        // A request count of zero shows the client aborted before contacting the server rather
        // than letting the server refuse the operation.
        Assert.Equal(0, server.RequestCount("/requestCloudOperation"));
    }
}
