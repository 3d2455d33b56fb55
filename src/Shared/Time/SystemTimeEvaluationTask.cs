/*
 * Runs one system time evaluation per cycle of a RepeatingBackgroundTask and reports failures
 * through two events. An invalid result raises InvalidSystemTimeDetected, and an unexpected
 * exception raises UnexpectedSystemTimeEvaluationError. In both cases the handler runs on a
 * separate task with its exceptions swallowed, and the evaluation is reset so the next cycle
 * starts without remembered readings. Cancellation and FailedRequestException end the cycle
 * without an event or a reset.
 */
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Time;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal sealed class SystemTimeEvaluationTask : RepeatingBackgroundTask
    {
        #region Private fields

        private readonly ISystemTimeEvaluation _systemTimeEvaluation;

        #endregion

        #region Constructors

        public SystemTimeEvaluationTask(
            ISystemTimeEvaluation systemTimeEvaluation,
            TimeSpan dueTime,
            TimeSpan interval)
            : base(dueTime, interval)
        {
            _systemTimeEvaluation = systemTimeEvaluation ?? throw new ArgumentNullException(nameof(systemTimeEvaluation));
        }

        #endregion

        #region Public events

        /// <summary>
        /// Occurs when the system date or time is detected to be invalid.
        /// </summary>
        public event EventHandler<InvalidSystemTimeDetectedEventArgs>? InvalidSystemTimeDetected;

        /// <summary>
        /// Occurs on unexpected errors while evaluating the system date or time.
        /// </summary>
        public event EventHandler<SystemTimeEvaluationErrorEventArgs>? UnexpectedSystemTimeEvaluationError;

        #endregion

        #region Protected methods

        protected override async Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                // The cycle's cancellation token is passed through to the trusted-time request.
                var result = await _systemTimeEvaluation.EvaluateAsync(cancellationToken);
                if (!result.IsValid)
                {
                    RaiseInvalidSystemTimeDetectedEvent(result);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelation.
            }
            catch (FailedRequestException)
            {
                // Unsuccessful time request.
            }
            catch (Exception exception)
            {
                // Any other exception is reported and then rethrown, so the base class still sees
                // the failure.
                RaiseUnexpectedErrorEvent(exception);
                throw;
            }
        }

        #endregion

        #region Private methods

        private void RaiseInvalidSystemTimeDetectedEvent(SystemTimeEvaluationResult result)
        {
            // Handlers run on a separate task with exceptions swallowed, so a slow or throwing
            // subscriber cannot block or fault the evaluation cycle.
            _ = Task.Factory.StartNew(() =>
            {
                try
                {
                    InvalidSystemTimeDetected?.Invoke(this, new InvalidSystemTimeDetectedEventArgs(result));
                }
                catch (Exception)
                {
                }
            });

            // The reset happens right away, possibly before the handler runs; the next cycle then
            // learns new baselines instead of failing again against the same values.
            _systemTimeEvaluation.Reset();
        }

        private void RaiseUnexpectedErrorEvent(Exception exception)
        {
            _ = Task.Factory.StartNew(() =>
            {
                try
                {
                    UnexpectedSystemTimeEvaluationError?.Invoke(this, new SystemTimeEvaluationErrorEventArgs(exception));
                }
                catch (Exception)
                {
                }
            });

            // The same reset follows an unexpected error.
            _systemTimeEvaluation.Reset();
        }

        #endregion
    }
}
