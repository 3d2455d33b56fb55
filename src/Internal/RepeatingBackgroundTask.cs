using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Internal
{
    /// <summary>
    /// Repeatedly executes background tasks on a worker thread that runs a single time (due time)
    /// and then periodically (interval).
    /// </summary>
    internal abstract class RepeatingBackgroundTask : IDisposable
    {
        /// <summary>
        /// Gets the time that the task was originally scheduled to run.
        /// </summary>
        public TimeSpan DueTime { get; private set; }

        /// <summary>
        /// Gets the time between each attempt of the task to run.
        /// </summary>
        public TimeSpan Interval { get; private set; }

        /// <summary>
        /// Gets a value indicating is the task is running.
        /// </summary>
        public bool IsRunning => _taskExecutionStatus == TaskExecutionStatus.Running;

        /// <summary>
        /// Gets a value indicating if the task is running or scheduled to run.
        /// </summary>
        public bool IsRunningOrScheduledToRun => _taskExecutionStatus == TaskExecutionStatus.Starting || _taskExecutionStatus == TaskExecutionStatus.Running;

        /// <summary>
        /// The task execution status
        /// </summary>
        private int _taskExecutionStatus;

        /// <summary>
        /// The task schedule status
        /// </summary>
        private int _taskScheduleStatus;

        /// <summary>
        /// The task to repeat
        /// </summary>
        private Task _timerTask;

        /// <summary>
        /// The cancellation token source provodimg the cancellation token
        /// that indicates when the repeating task should stop.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// true if the task has been disposed
        /// </summary>
        private bool? _isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepeatingBackgroundTask"/> class.
        /// </summary>
        /// <param name="dueTime">The amount of time to delay before the first attempt of the task to run.</param>
        /// <param name="interval">The time delay between each attempt of the task to run.</param>
        internal RepeatingBackgroundTask(TimeSpan dueTime, TimeSpan interval)
        {
            // Both values can be replaced by Start or by a schedule adjustment.
            DueTime = dueTime;
            Interval = interval;
            _taskExecutionStatus = TaskExecutionStatus.Idle;
            _taskScheduleStatus = TaskScheduleStatus.Idle;
        }

        /// <summary>
        /// The task to be executed.
        /// </summary>
        protected abstract Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken);

        /// <summary>
        /// Starts the task.
        /// </summary>
        /// <param name="dueTime">The amount of time to delay before the first attempt of the task to run.</param>
        /// <param name="interval">The amount of time to delay between each attempt of the task to run.</param>
        public void Start(TimeSpan? dueTime = null, TimeSpan? interval = null)
        {
            // Only a caller that sees Idle starts the loop, so concurrent calls create a single
            // loop.
            if (Interlocked.CompareExchange(ref _taskExecutionStatus, TaskExecutionStatus.Starting, TaskExecutionStatus.Idle) == TaskExecutionStatus.Idle)
            {
                _cts = new CancellationTokenSource();
                DueTime = dueTime ?? DueTime;
                Interval = interval ?? Interval;

                // NOTE: In the case of long running process use Task.Factory.StartNew with LongRunning options
                _timerTask = Task.Factory.StartNew(() => RunTimerAsync(DueTime, Interval, _cts.Token), TaskCreationOptions.LongRunning).Unwrap();
            }
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public async Task StopAsync()
        {
            // Only a Running loop is stopped; a loop that is still Starting is left alone.
            if (Interlocked.CompareExchange(ref _taskExecutionStatus, TaskExecutionStatus.Stopping, TaskExecutionStatus.Running) == TaskExecutionStatus.Running)
            {
                _cts.Cancel();
                // The loop catches cancellation itself, so awaiting it normally completes without
                // an exception.
                await _timerTask;

                _cts.Dispose();
                _timerTask.Dispose();

                _timerTask = null;
                // The state returns to Idle only after cleanup, so a new Start cannot run against
                // the old token source.
                Interlocked.Exchange(ref _taskExecutionStatus, TaskExecutionStatus.Idle);
            }
        }

        /// <summary>
        /// Restart with the adjusted schedule asynchronously
        /// </summary>
        /// <param name="dueTime">The due time</param>
        public Task RestartWithAdjustedScheduleAsnyc(TimeSpan dueTime)
        {
            return RestartWithAdjustedScheduleAsnyc(dueTime, null);
        }

        /// <summary>
        /// Restart with the adjusted schedule asynchronously
        /// </summary>
        /// <param name="dueTime">The due time</param>
        /// <param name="interval">The interval</param>
        public async Task RestartWithAdjustedScheduleAsnyc(TimeSpan? dueTime, TimeSpan? interval)
        {
            // With nothing to change the schedule stays as it is.
            if (dueTime == null && interval == null)
            {
                return;
            }

            // Only one adjustment runs at a time; a concurrent call returns without doing
            // anything.
            if (Interlocked.CompareExchange(ref _taskScheduleStatus, TaskScheduleStatus.Adjusting, TaskScheduleStatus.Idle) == TaskScheduleStatus.Idle)
            {
                while (true)
                {
                    var currentExecutionStatus = Volatile.Read(ref _taskExecutionStatus);

                    if (currentExecutionStatus == TaskExecutionStatus.Running)
                    {
                        // NOTE: Stop and restart with new due/interval
                        await StopAsync();
                        Start(dueTime, interval);
                        // Marks the new loop as running without waiting for its own startup to do
                        // so.
                        Interlocked.Exchange(ref _taskExecutionStatus, TaskExecutionStatus.Running);
                    }
                    else if (currentExecutionStatus == TaskExecutionStatus.Idle)
                    {
                        // NOTE: Simply start with the new due/interval
                        Start(dueTime, interval);
                    }
                    else
                    {
                        // Polls while another caller is starting or stopping the loop, then checks
                        // the state again.
                        await Task.Delay(10);
                    }

                    // Leaves the loop once it has acted on a settled Idle or Running state; a
                    // transitional state means another pass.
                    if (currentExecutionStatus != TaskExecutionStatus.Stopping && currentExecutionStatus != TaskExecutionStatus.Starting)
                    {
                        break;
                    }
                }

                Interlocked.Exchange(ref _taskScheduleStatus, TaskScheduleStatus.Idle);
            }
        }

        /// <summary>
        /// Runs the timer
        /// </summary>
        /// <param name="dueTime">The delay before the first run of the work</param>
        /// <param name="interval">The delay between runs of the work</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        private async Task RunTimerAsync(TimeSpan dueTime, TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                // This is set before the due delay, so StopAsync can cancel the loop during that
                // delay.
                Interlocked.Exchange(ref _taskExecutionStatus, TaskExecutionStatus.Running);

                if (dueTime != TimeSpan.Zero)
                {
                    // NOTE: Call Task.Delay with await, this correctly handles both cancellation and
                    // the running the do work to execute on the correct synchronization context
                    await Task.Delay(dueTime, cancellationToken);
                }

                if (!cancellationToken.IsCancellationRequested)
                {
                    // The first piece of work runs right after the due time, and later runs follow
                    // every interval.
                    using (var timer = new PeriodicTimer(interval))
                    {
                        while (true)
                        {
                            await DoWorkAsync(interval, cancellationToken);

                            if (cancellationToken.IsCancellationRequested || !await timer.WaitForNextTickAsync(cancellationToken))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // NOTE: Cancellation is normal so we need to swallow this exception
            }
            catch (OperationCanceledException)
            {
                // NOTE: Cancellation is normal so we need to swallow this exception
            }
            catch (Exception)
            {
                // A failure in the work ends the loop and returns the state to Idle so Start can
                // run again; the exception itself is discarded.
                Interlocked.Exchange(ref _taskExecutionStatus, TaskExecutionStatus.Idle);
            }
        }

        /// <summary>
        /// Releases all resouces used by this instance
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed != null)
            {
                return;
            }

            // NOTE: Indicate this instance is about to get disposed so we can't get reached again
            _isDisposed = false;

            try
            {
                // Only cancels; the loop finishes on its own and the token source stays
                // undisposed.
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // swallow exception
            }

            // NOTE: Indicate this instance completes the disposing operation
            _isDisposed = true;
        }

        /// <summary>
        /// The task execution statuses
        /// </summary>
        private class TaskExecutionStatus
        {
            public static readonly int Idle = 0;
            public static readonly int Starting = 1;
            public static readonly int Running = 2;
            public static readonly int Stopping = 3;
        }

        /// <summary>
        /// The task schedule statuses
        /// </summary>
        private class TaskScheduleStatus
        {
            public static readonly int Idle = 0;
            public static readonly int Adjusting = 1;
        }
    }
}
