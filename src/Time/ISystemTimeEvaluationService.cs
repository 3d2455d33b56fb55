/*
 * Declares the public, disposable system-time evaluation service. It evaluates the system time on
 * demand or by scheduling and reports results as SystemTimeEvaluationResult. It raises events for
 * invalid system time and for unexpected evaluation errors. The status enum gives each failure a
 * negative code and success zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Time
{
    public interface ISystemTimeEvaluationService : IDisposable
    {
        /// <summary>
        /// Lets callers check whether evaluation is pending before they schedule another one.
        /// </summary>
        bool IsEvaluationTaskRunningOrScheduledToRun { get; }

        bool IsDisposedOrDisposing { get; }

        TimeSpan MaxAllowedClockSkew { get; }

        TimeSpan? SystemTimeLastMeasuredClockSkew { get; }

        DateTimeOffset SystemTimeUtc { get; }

        DateTimeOffset? SystemTimeCorrectedByServerTimeUtc { get; }

        event EventHandler<InvalidSystemTimeDetectedEventArgs> InvalidSystemTimeDetected;

        event EventHandler<SystemTimeEvaluationErrorEventArgs> UnexpectedSystemTimeEvaluationError;

        /// <summary>
        /// The Task result is a bool, so callers learn whether scheduling happened, not the
        /// evaluation outcome.
        /// </summary>
        Task<bool> ScheduleSystemTimeEvaluationAsync();

        Task<SystemTimeEvaluationResult> EvaluateSystemTimeAsync();

        Task<SystemTimeEvaluationResult> EvaluateSystemTimeAsync(CancellationToken cancellationToken);

        void SetLastMeasuredClockSkew(TimeSpan lastMeasuredClockSkew);

        /// <summary>
        /// The sender is a parameter, so the event can be raised on behalf of another object.
        /// </summary>
        void RaiseInvalidSystemTimeDetectedEvent(object sender, InvalidSystemTimeDetectedEventArgs eventArgs);
    }

    /// <summary>
    /// The enum is int-backed with explicit values, so each code keeps its number when cast. Every
    /// failure is negative, from -1 to -7, and Success is 0.
    /// </summary>
    public enum SystemTimeEvaluationStatusCode : int
    {
        InvalidNativeTickCountSequence = -1,
        InvalidTickCountSequence = -2,
        TickCountMismatch = -3,
        InvalidNativeSystemTime = -4,
        InvalidSystemTime = -5,
        SystemTimeMismatch = -6,
        TrustedTimeMismatch = -7,
        Success = 0
    }
}
