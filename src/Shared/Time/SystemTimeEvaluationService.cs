/*
 * Wraps one ISystemTimeEvaluation together with a background task configured with a 60-second due
 * time and interval. It passes the evaluation's properties through and re-raises the task's events
 * with itself as sender. A manual EvaluateSystemTimeAsync pauses the background task if it is
 * active, runs one evaluation, then reschedules the task, which also resets the evaluation's
 * remembered readings. Disposal is tracked in a three-state flag: once Dispose starts, scheduling
 * returns false and manual evaluation throws ObjectDisposedException.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Time;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal class SystemTimeEvaluationService : ISystemTimeEvaluationService, IDisposable
    {
        #region Private fields

        private readonly ISystemTimeEvaluation _systemTimeEvaluation;
        private readonly SystemTimeEvaluationTask _systemTimeEvaluationTask;
        /// <summary>
        /// null means not disposed, false means disposing, true means disposed;
        /// IsDisposedOrDisposing treats both non-null states alike.
        /// </summary>
        private bool? _isDisposed;

        #endregion

        #region Constructors

        public SystemTimeEvaluationService(ISystemTimeEvaluation systemTimeEvaluation)
        {
            // The same evaluation instance is shared with the background task, so manual and
            // scheduled runs update the same baselines.
            _systemTimeEvaluation = systemTimeEvaluation ?? throw new ArgumentNullException(nameof(systemTimeEvaluation));
            _systemTimeEvaluationTask = new SystemTimeEvaluationTask(
                _systemTimeEvaluation,
                dueTime: TimeSpan.FromSeconds(60),
                interval: TimeSpan.FromSeconds(60));

            // These handlers re-raise the task's events from this service, with this instance as
            // the sender.
            _systemTimeEvaluationTask.InvalidSystemTimeDetected += OnInvalidSystemTimeDetected;
            _systemTimeEvaluationTask.UnexpectedSystemTimeEvaluationError += OnUnexpectedSystemTimeEvaluationError;
        }

        #endregion

        #region ISystemTimeEvaluationService

        /// <inheritdoc/>
        public bool IsEvaluationTaskRunningOrScheduledToRun => _systemTimeEvaluationTask.IsRunningOrScheduledToRun;

        /// <inheritdoc/>
        public bool IsDisposedOrDisposing => _isDisposed is not null;

        /// <inheritdoc/>
        public TimeSpan MaxAllowedClockSkew => _systemTimeEvaluation.MaxAllowedClockSkew;

        /// <inheritdoc/>
        public TimeSpan? SystemTimeLastMeasuredClockSkew => _systemTimeEvaluation.SystemTimeLastMeasuredClockSkew;

        /// <inheritdoc/>
        public DateTimeOffset SystemTimeUtc => _systemTimeEvaluation.SystemTimeUtc;

        /// <inheritdoc/>
        public DateTimeOffset? SystemTimeCorrectedByServerTimeUtc => _systemTimeEvaluation.SystemTimeCorrectedByServerTimeUtc;

        /// <summary>
        /// Raised with this service as sender when the background task reports, or with any given
        /// sender through RaiseInvalidSystemTimeDetectedEvent.
        /// </summary>
        public event EventHandler<InvalidSystemTimeDetectedEventArgs>? InvalidSystemTimeDetected;

        public event EventHandler<SystemTimeEvaluationErrorEventArgs>? UnexpectedSystemTimeEvaluationError;

        /// <inheritdoc/>
        public async Task<bool> ScheduleSystemTimeEvaluationAsync()
        {
            if (IsDisposedOrDisposing)
            {
                return false;
            }

            try
            {
                // Clears the remembered readings first, so the restarted schedule does not compare
                // against values taken before the pause.
                _systemTimeEvaluation.Reset();
                var dueTime = TimeSpan.FromSeconds(60);
                var interval = TimeSpan.FromSeconds(60);
                // If the task is already disposed, the resulting ObjectDisposedException is
                // reported as false rather than thrown.
                await _systemTimeEvaluationTask.RestartWithAdjustedScheduleAsnyc(dueTime, interval);
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public Task<SystemTimeEvaluationResult> EvaluateSystemTimeAsync() => EvaluateSystemTimeAsync(CancellationToken.None);

        /// <inheritdoc/>
        public async Task<SystemTimeEvaluationResult> EvaluateSystemTimeAsync(CancellationToken cancellationToken)
        {
            if (IsDisposedOrDisposing)
            {
                throw new ObjectDisposedException(nameof(SystemTimeEvaluationService));
            }

            // Captured before stopping, so the finally block knows whether to restart.
            var wasEvaluationTaskRunningOrScheduledToRun = _systemTimeEvaluationTask.IsRunningOrScheduledToRun;
            try
            {
                if (wasEvaluationTaskRunningOrScheduledToRun)
                {
                    // Temporarily pause running system time evaluation task until
                    // the manual evaluation is complete.
                    await _systemTimeEvaluationTask.StopAsync();
                }

                // A little cooldown for the service.
                await Task.Delay(20);
                // The caller's token reaches the trusted-time delegate; exceptions such as
                // InvalidTrustedTimeException reach the caller after the finally block has
                // restarted the schedule.
                var result = await _systemTimeEvaluation.EvaluateAsync(cancellationToken);
                return result;
            }
            finally
            {
                // Restarting goes through ScheduleSystemTimeEvaluationAsync, which resets
                // baselines and applies the fixed 60-second schedule; a task that was idle before
                // stays idle.
                if (wasEvaluationTaskRunningOrScheduledToRun)
                {
                    // Restore the evaluation task to its previous state.
                    await ScheduleSystemTimeEvaluationAsync();
                }
            }
        }

        /// <summary>
        /// Lets other code raise InvalidSystemTimeDetected with its own sender, unlike the
        /// task-driven path, which always uses this service as sender.
        /// </summary>
        public void RaiseInvalidSystemTimeDetectedEvent(object sender, InvalidSystemTimeDetectedEventArgs eventArgs)
        {
            InvalidSystemTimeDetected?.Invoke(sender, eventArgs);
        }

        /// <inheritdoc/>
        public void SetLastMeasuredClockSkew(TimeSpan lastMeasuredClockSkew)
        {
            _systemTimeEvaluation.SetLastMeasuredClockSkew(lastMeasuredClockSkew);
        }

        #endregion

        #region IDisposable

        /// <inheritdoc/>
        public void Dispose()
        {
            // Only the first call acts: the flag becomes false before the task is disposed, so
            // IsDisposedOrDisposing already reports true during disposal, and later calls do
            // nothing.
            if (_isDisposed is null)
            {
                _isDisposed = false;
                _systemTimeEvaluationTask?.Dispose();
                _isDisposed = true;
            }
        }

        private void OnUnexpectedSystemTimeEvaluationError(object? sender, SystemTimeEvaluationErrorEventArgs e)
        {
            UnexpectedSystemTimeEvaluationError?.Invoke(this, e);
        }

        private void OnInvalidSystemTimeDetected(object? sender, InvalidSystemTimeDetectedEventArgs e)
        {
            InvalidSystemTimeDetected?.Invoke(this, e);
        }

        #endregion
    }
}
