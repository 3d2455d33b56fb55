/*
 * Tests fetching trusted time from the licence server and evaluating the system clock against it.
 * ShiftedClock offsets the real UTC clock by a fixed amount so the system time disagrees with the
 * trusted time. The last test reads the service's private background task by reflection and
 * restarts it at once to see InvalidSystemTimeDetected raised.
 */
using System.Reflection;
using DentalConfig;
using KernelSharedPage;
using PortalServer;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Shared.Time;
using Welnodor.WebPortalClient.Time;

namespace Welnodor.WebPortalClient.Tests;

public class TimeTests
{
    private sealed class ShiftedClock(TimeSpan shift) : ISystemClock
    {
        /// <summary>
        /// A positive shift puts the system clock ahead; the mismatch test uses twenty minutes.
        /// </summary>
        public DateTime GetDateTimeUtc() => DateTime.UtcNow + shift;
    }

    [Fact]
    public async Task The_trusted_time_comes_from_the_licence_server_and_an_unreachable_server_fails_as_reported()
    {
        using var server = StandInServer.Start();
        using var test = TestClient.Start(server);

        var time = await test.Client.TrustedTimeService.GetServerTimeAsync();

        // Server time and local UTC come from the same machine, so they must agree within five
        // seconds.
        Assert.InRange((time - DateTimeOffset.UtcNow).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(5));
        Assert.Equal(1, server.RequestCount("/licensing/time"));

        // Once the server is gone, the same call with a five-second timeout must throw
        // FailedRequestException and also leave that exception in ErrorReporting.ErrorReports.
        server.Dispose(); // nothing listens on the licence server's port any more
        var failure = await Assert.ThrowsAsync<FailedRequestException>(() => test.Client.TrustedTimeService.GetServerTimeAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains(ErrorReporting.ErrorReports, r => r.Exception == failure);
    }

    [Fact]
    public async Task Two_clock_checks_a_moment_apart_are_valid()
    {
        using var page = SharedTimePage.Start();
        using var server = StandInServer.Start();
        using var test = TestClient.Start(server);
        var service = test.Client.SystemTimeEvaluationService;

        var first = await service.EvaluateSystemTimeAsync();
        await Task.Delay(200);
        var second = await service.EvaluateSystemTimeAsync();

        Assert.True(first.IsValid, first.ToString());
        Assert.True(second.IsValid, second.ToString());
        Assert.InRange(second.ClockSkew.Value.Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(5));
        // Two requests show that each evaluation asks the licence server again instead of reusing
        // an earlier time.
        Assert.Equal(2, server.RequestCount("/licensing/time"));
    }

    [Fact]
    public async Task A_system_clock_far_off_the_trusted_time_is_a_mismatch_and_raises_the_event()
    {
        using var page = SharedTimePage.Start();
        using var server = StandInServer.Start();
        using var test = TestClient.Start(server);
        var evaluation = new SystemTimeEvaluation(test.Client.TrustedTimeService.GetServerTimeAsync, new ShiftedClock(TimeSpan.FromMinutes(20)));
        using var service = new SystemTimeEvaluationService(evaluation);
        var raised = new TaskCompletionSource<(object, InvalidSystemTimeDetectedEventArgs)>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.InvalidSystemTimeDetected += (sender, e) => raised.TrySetResult((sender, e));

        var result = await service.EvaluateSystemTimeAsync();

        Assert.Equal(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, result.StatusCode);
        // The skew is trusted time minus system time: a clock twenty minutes ahead gives about
        // minus twenty minutes, hence the range from -21 to -19.
        Assert.InRange(result.ClockSkew.Value, TimeSpan.FromMinutes(-21), TimeSpan.FromMinutes(-19));

        // The background task the service owns runs the same check; start it now instead of in 60 s.
        var task = (RepeatingBackgroundTask)typeof(SystemTimeEvaluationService)
            .GetField("_systemTimeEvaluationTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        // A zero due time runs the check immediately; the raised event is then awaited with a
        // ten-second limit.
        await task.RestartWithAdjustedScheduleAsnyc(TimeSpan.Zero);
        var (sender, args) = await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The event is raised with the service itself as sender, not the background task.
        Assert.Same(service, sender);
        Assert.Equal(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, args.Result.StatusCode);
    }
}
