using System;

namespace Welnodor.WebPortalClient.Time
{
    /// <summary>
    /// Represents the result of a system time evaluation. It Contains the current system
    /// time, the server trusted time with the clock skew and the evaluation
    /// status, which is outcome of the evaluation algorithm.
    /// </summary>
    public class SystemTimeEvaluationResult
    {
        /// <summary>
        /// Status-only overload: both times and ClockSkew stay null.
        /// </summary>
        public SystemTimeEvaluationResult(
            SystemTimeEvaluationStatusCode status)
            : this(status, systemTimeUtc: null, trustedServerTimeUtc: null)
        {
        }

        public SystemTimeEvaluationResult(
            SystemTimeEvaluationStatusCode status,
            DateTime? systemTimeUtc,
            DateTime? trustedServerTimeUtc)
        {
            this.StatusCode = status;
            this.SystemTimeUtc = systemTimeUtc;
            this.TrustedServerTimeUtc = trustedServerTimeUtc;

            // ClockSkew is set only when both times are present; otherwise it stays null. It is
            // negative when the local clock runs ahead. For example, a trusted time of 5:15:15 and
            // a system time of 5:45:15 give -0:30:00.
            if (this.SystemTimeUtc.HasValue)
            {
                if (this.TrustedServerTimeUtc.HasValue)
                {
                    // The clock skew is trusted server time - system time.
                    // E.g.:
                    //     Trusted time is 5:15:15 UTC.
                    //     System time is  4:45:15 UTC.
                    //     The system clock is about 30 minutes behind true time.
                    //     System clock additive correction: (5:15:15 - 4:45:15 = 0:30:0)
                    this.ClockSkew = this.TrustedServerTimeUtc.Value - this.SystemTimeUtc.Value;
                }
            }
        }

        /// <summary>
        /// The indicator, if the local system time is currently valid.
        /// </summary>
        public bool IsValid => this.StatusCode == SystemTimeEvaluationStatusCode.Success;

        /// <summary>
        /// The indicator, if the local system time is detected to be in the past, which indicates
        /// a manipulated system time state.
        /// </summary>
        public bool IsSystemTimeInThePast =>
            this.StatusCode == SystemTimeEvaluationStatusCode.InvalidNativeTickCountSequence
            || this.StatusCode == SystemTimeEvaluationStatusCode.InvalidTickCountSequence
            || this.StatusCode == SystemTimeEvaluationStatusCode.TickCountMismatch
            || this.StatusCode == SystemTimeEvaluationStatusCode.InvalidNativeSystemTime
            || this.StatusCode == SystemTimeEvaluationStatusCode.InvalidSystemTime
            || this.StatusCode == SystemTimeEvaluationStatusCode.SystemTimeMismatch;

        /// <summary>
        /// The indicator, if there was a trusted server time evaluation error because
        /// the clock skew is too high, which means that either the system time is too far
        /// from the expected trusted time, or the trusted time is outdated and therefore
        /// is too far from the expected system time.
        /// </summary>
        public bool IsClockSkewTooHigh => this.StatusCode == SystemTimeEvaluationStatusCode.TrustedTimeMismatch;

        /// <summary>
        /// Gets the system time evaluation status code.
        /// </summary>
        public SystemTimeEvaluationStatusCode StatusCode { get; }

        /// <summary>
        /// Gets the UTC system time.
        /// </summary>
        public DateTime? SystemTimeUtc { get; }

        /// <summary>
        /// Gets the UTC trusted server time.
        /// </summary>
        public DateTime? TrustedServerTimeUtc { get; }

        /// <summary>
        /// Gets the clock skew, which is trusted server time - system time.
        /// E.g.:
        ///     _Trusted time_ is 5:15:15 UTC (the server trusted time).
        ///     _System time_ is  4:45:15 UTC (the incorrect local system time).
        ///
        /// => The system clock is about 30 minutes behind true time in UTC.
        /// System clock _additive_ correction: (5:15:15 - 4:45:15 = 0:30:00)
        /// </summary>
        public TimeSpan? ClockSkew { get; }

        /// <summary>
        /// The status is written as its integer value. ClockSkew has a value only when both times
        /// do, so the .Value reads below cannot throw. The times are formatted with the current
        /// culture.
        /// </summary>
        public override string ToString()
        {
            if (this.ClockSkew.HasValue)
            {
                return $"SystemTimeEvaluationStatus={(int)this.StatusCode}, " +
                    $"SystemTimeUtc={this.SystemTimeUtc.Value}, " +
                    $"TrustedServerTimeUtc={this.TrustedServerTimeUtc.Value}, " +
                    $"ClockSkew={this.ClockSkew.Value}";
            }
            return $"SystemTimeEvaluationStatus={(int)this.StatusCode}";
        }
    }
}
