/*
 * Checks that RepeatingBackgroundTask passes DoWorkAsync the interval given to Start, not the one
 * given to the constructor. RecordingTask stores the first interval it receives in a
 * TaskCompletionSource, and the test awaits that with a ten-second limit.
 */
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.Tests;

public class RepeatingBackgroundTaskTests
{
    private sealed class RecordingTask : RepeatingBackgroundTask
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting test from continuing inline on the
        /// worker thread that calls TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource<TimeSpan> FirstInterval = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public RecordingTask(TimeSpan dueTime, TimeSpan interval) : base(dueTime, interval)
        {
        }

        protected override Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            // TrySetResult rather than SetResult, so a later run of the work does not throw on an
            // already completed source.
            FirstInterval.TrySetResult(interval);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task The_work_receives_the_interval_the_task_was_started_with()
    {
        // The constructor times are two hours each, so only the Start call with zero due time can
        // cause a run within the ten-second wait.
        using var task = new RecordingTask(TimeSpan.FromHours(2), TimeSpan.FromHours(2));
        task.Start(TimeSpan.Zero, TimeSpan.FromMinutes(15));

        var interval = await task.FirstInterval.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(TimeSpan.FromMinutes(15), interval);
        await task.StopAsync();
    }
}
