/*
 * Declares an internal time-evaluation contract: async evaluation, a reset, and read-only clock
 * values. It mirrors the corresponding members of ISystemTimeEvaluationService.
 */
using Welnodor.WebPortalClient.Time;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal interface ISystemTimeEvaluation
    {
        Task<SystemTimeEvaluationResult> EvaluateAsync();
        Task<SystemTimeEvaluationResult> EvaluateAsync(CancellationToken cancellationToken);

        void Reset();

        TimeSpan MaxAllowedClockSkew { get; }

        /// <summary>
        /// Nullable, so callers must handle the case where no skew value is present.
        /// </summary>
        TimeSpan? SystemTimeLastMeasuredClockSkew { get; }

        DateTimeOffset SystemTimeUtc { get; }

        /// <summary>
        /// Also nullable, unlike SystemTimeUtc above, so a server-corrected time may be absent.
        /// </summary>
        DateTimeOffset? SystemTimeCorrectedByServerTimeUtc { get; }

        void SetLastMeasuredClockSkew(TimeSpan lastMeasuredClockSkew);
    }
}
