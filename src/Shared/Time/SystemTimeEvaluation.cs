/*
 * Checks whether the local clock can be relied on. It compares the clock with a trusted time from
 * an injected delegate, and it cross-checks the managed clock and tick count against values read
 * directly from memory at fixed addresses. EvaluateAsync runs the checks in a fixed order and
 * returns the first failing status. It remembers the last accepted value from each source, so the
 * next call can detect a source that jumped backwards. Reset clears those remembered values but
 * keeps the measured skew, which feeds SystemTimeCorrectedByServerTimeUtc and can also be set from
 * outside through SetLastMeasuredClockSkew.
 */
using Welnodor.WebPortalClient.Time;
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal sealed class SystemTimeEvaluation : ISystemTimeEvaluation
    {
        #region Private fields

        /// <summary>
        /// Called once per evaluation with the caller's cancellation token and null as the second
        /// argument.
        /// </summary>
        private readonly GetTrustedTimeAsync _getTrustedTimeAsync;

        private readonly ISystemClock _systemClock;

        private readonly IEnvironmentTickCount _environmentTickCount;

        /// <summary>
        /// Each last-accepted value below stays null until an evaluation passes the matching
        /// checks, and it returns to null on Reset; while it is null, the backwards-jump check for
        /// that source is skipped.
        /// </summary>
        private DateTime? _lastNativeSystemTime;

        private DateTime? _lastSystemTime;

        private DateTimeOffset? _lastTrustedTime;

        private ulong? _lastNativeTickCount64;

        private long? _lastTickCount64;

        /// <summary>
        /// Written by every evaluation that obtains a trusted time, even one ending in
        /// TrustedTimeMismatch, and not cleared by Reset.
        /// </summary>
        private TimeSpan? _systemTimeLastMeasuredClockSkew;

        #endregion

        #region Constructors

        /// <summary>
        /// The shorter overloads fill in any source that is not given with SystemClock or
        /// EnvironmentTickCount.
        /// </summary>
        public SystemTimeEvaluation(GetTrustedTimeAsync getTrustedTimeAsync)
            : this(getTrustedTimeAsync, new SystemClock(), new EnvironmentTickCount())
        {
        }

        public SystemTimeEvaluation(GetTrustedTimeAsync getTrustedTimeAsync, ISystemClock systemClock)
            : this(getTrustedTimeAsync, systemClock, new EnvironmentTickCount())
        {
        }

        public SystemTimeEvaluation(GetTrustedTimeAsync getTrustedTimeAsync, IEnvironmentTickCount environmentTickCount)
            : this(getTrustedTimeAsync, new SystemClock(), environmentTickCount)
        {
        }

        /// <summary>
        /// All three dependencies are required; a null throws ArgumentNullException.
        /// </summary>
        public SystemTimeEvaluation(GetTrustedTimeAsync getTrustedTimeAsync, ISystemClock systemClock, IEnvironmentTickCount environmentTickCount)
        {
            _getTrustedTimeAsync = getTrustedTimeAsync ?? throw new ArgumentNullException(nameof(getTrustedTimeAsync));
            _systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
            _environmentTickCount = environmentTickCount ?? throw new ArgumentNullException(nameof(environmentTickCount));
        }

        #endregion

        #region ISystemTimeEvaluation properties

        /// <inheritdoc/>
        public TimeSpan MaxAllowedClockSkew => TimeSpan.FromMinutes(15d);

        /// <inheritdoc/>
        public TimeSpan? SystemTimeLastMeasuredClockSkew => _systemTimeLastMeasuredClockSkew;

        /// <inheritdoc/>
        public DateTimeOffset SystemTimeUtc => GetSystemTime();

        /// <inheritdoc/>
        public DateTimeOffset? SystemTimeCorrectedByServerTimeUtc => SystemTimeLastMeasuredClockSkew is TimeSpan skew
            ? SystemTimeUtc.Subtract(skew)
            : null;

        #endregion

        #region ISystemTimeEvaluation methods

        /// <inheritdoc/>
        public async Task<SystemTimeEvaluationResult> EvaluateAsync()
            => await EvaluateAsync(CancellationToken.None);

        /// <inheritdoc/>
        public async Task<SystemTimeEvaluationResult> EvaluateAsync(CancellationToken cancellationToken)
        {
            // Matches the 15 minutes reported by MaxAllowedClockSkew, and also serves as the
            // tolerance for backward jumps of the system clocks below; the trusted time itself may
            // move back by at most one minute between calls.
            var maxAllowedClockSkewInMinutes = 15d;
            var maxAllowedTrustedTimeToleranceInMinutes = 1d;

            // The system time is read before the trusted time is awaited, so the time the delegate
            // takes adds to the measured skew.
            var systemTime = GetSystemTime();
            var trustedTime = await _getTrustedTimeAsync(cancellationToken, null);

            // A trusted time more than one minute earlier than the last accepted one throws
            // instead of returning a status: if the last value was 12:00, a new 11:58 throws and
            // 11:59:30 passes.
            if (_lastTrustedTime is DateTimeOffset lastTrustedTime && trustedTime < lastTrustedTime &&
                Math.Abs((lastTrustedTime - trustedTime).TotalMinutes) > maxAllowedTrustedTimeToleranceInMinutes)
            {
                throw new InvalidTrustedTimeException(message: $"The trusted time {trustedTime} is considered invalid, because it's in the past.");
            }

            // Positive skew means the local clock is ahead. For example, system 12:20 against
            // trusted 12:00 gives +20 min, which exceeds 15 and returns TrustedTimeMismatch, yet
            // the skew is still stored, so the corrected time becomes local time minus 20 min.
            var clockSkew = systemTime - trustedTime;
            _systemTimeLastMeasuredClockSkew = clockSkew;
            if (Math.Abs(clockSkew.TotalMinutes) > maxAllowedClockSkewInMinutes)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, systemTime, trustedTime.UtcDateTime);
            }

            // Only a trusted time within the allowed skew becomes the baseline for the backwards
            // check above.
            _lastTrustedTime = trustedTime;

            // One count comes from shared memory and one from the managed API; the three checks
            // below compare each count with its previous value and the two counts with each other.
            var nativeTickCount64 = GetNativeTickCount64();
            var tickCount64 = GetTickCount64();
            if (_lastNativeTickCount64 is ulong lastNativeTickCount64 &&
                nativeTickCount64 < lastNativeTickCount64)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.InvalidNativeTickCountSequence);
            }

            if (_lastTickCount64 is long lastTickCount64 &&
                tickCount64 < lastTickCount64)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.InvalidTickCountSequence);
            }

            // Both counts are treated as milliseconds, so a gap above 10,000 (10 s) between the
            // two sources is reported as a mismatch.
            if (Math.Abs((long)nativeTickCount64 - tickCount64) > 10000L)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TickCountMismatch);
            }

            // Tick baselines are stored only after all three tick checks pass, so a failed run
            // leaves the previous values in place.
            _lastNativeTickCount64 = nativeTickCount64;
            _lastTickCount64 = tickCount64;

            var nativeSystemTime = GetNativeSystemTime();
            // The system time is read again right after the native time, so the pair compared
            // below is taken close together; the first reading, used for the skew, is replaced.
            systemTime = GetSystemTime();

            // Backward steps of up to 15 minutes are tolerated; only a larger jump back from the
            // last accepted value fails.
            if (_lastNativeSystemTime is DateTime lastNativeSystemTime &&
                nativeSystemTime < lastNativeSystemTime &&
                Math.Abs((lastNativeSystemTime - nativeSystemTime).TotalMinutes) > maxAllowedClockSkewInMinutes)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.InvalidNativeSystemTime);
            }

            if (_lastSystemTime is DateTime lastSystemTime &&
                systemTime < lastSystemTime &&
                 Math.Abs((lastSystemTime - systemTime).TotalMinutes) > maxAllowedClockSkewInMinutes)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.InvalidSystemTime);
            }

            var microsecondsToHunderedNanoseconds = 10000d;
            // The threshold is 10,000 ms, so the two clocks may differ by up to 10 s.
            if (Math.Abs((nativeSystemTime - systemTime).TotalMilliseconds) > microsecondsToHunderedNanoseconds)
            {
                return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.SystemTimeMismatch);
            }

            // Clock baselines are stored only when every check has passed.
            _lastNativeSystemTime = nativeSystemTime;
            _lastSystemTime = systemTime;
            return new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.Success, systemTime, trustedTime.UtcDateTime);
        }

        /// <inheritdoc/>
        public void Reset()
        {
            // _systemTimeLastMeasuredClockSkew is left untouched, so the corrected time stays
            // available after a reset.
            _lastTickCount64 = null;
            _lastNativeTickCount64 = null;
            _lastNativeSystemTime = null;
            _lastSystemTime = null;
            _lastTrustedTime = null;
        }

        /// <inheritdoc/>
        public void SetLastMeasuredClockSkew(TimeSpan lastMeasuredClockSkew)
        {
            // Replaces the skew used by SystemTimeCorrectedByServerTimeUtc until the next
            // evaluation measures a new one.
            _systemTimeLastMeasuredClockSkew = lastMeasuredClockSkew;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the actual system time.
        /// </summary>
        private DateTime GetSystemTime() => _systemClock.GetDateTimeUtc();

        /// <summary>
        /// Gets the number of milliseconds since the system started.
        /// </summary>
        private long GetTickCount64() => _environmentTickCount.GetTickCount64();

        /// <summary>
        /// Gets the system time (UTC) directly from KUSER_SHARED_DATA struct.
        /// </summary>
        /// <seealso href="https://learn.microsoft.com/en-us/windows-hardware/drivers/ddi/ntddk/ns-ntddk-kuser_shared_data"/>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static DateTime GetNativeSystemTime()
        {
            // Three consecutive 32-bit values start here: the low part, the high part, and a
            // second copy of the high part.
            var initialSystemTimeAddress = (IntPtr)0x7FFE0014;
            uint lowPart;
            int lowBits, highBits;

            // We have to repeat the process if the value changes
            // while we're reading it. Must check high-part twice.
            do
            {
                // If the two high-part copies differ, the value was being updated between the
                // reads, and combining halves from different updates would give a wrong time.
                lowPart = (uint)Marshal.ReadInt32(initialSystemTimeAddress);
                lowBits = Marshal.ReadInt32(initialSystemTimeAddress + 4);
                highBits = Marshal.ReadInt32(initialSystemTimeAddress + 8);
            }
            while (lowBits != highBits);

            // Join both parts to get the time
            var fileTimeTicks = ((long)lowBits << 32) | lowPart;
            // The joined 64-bit value is taken as a FILETIME count of 100-nanosecond intervals and
            // converted to a UTC DateTime.
            return DateTime.FromFileTimeUtc(fileTimeTicks);
        }

        /// <summary>
        /// Gets the number milliseconds since the system started directly from KUSER_SHARED_DATA struct.
        /// </summary>
        /// <seealso href="https://learn.microsoft.com/en-us/windows-hardware/drivers/ddi/ntddk/ns-ntddk-kuser_shared_data"/>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static ulong GetNativeTickCount64()
        {
            // Same three-value layout as the system time read: low part, high part, and high part
            // again.
            var initialTickCount64Address = (IntPtr)0x7FFE0320;

            // 32-bit multiplier read 4 bytes past the start of the struct; it scales the raw count
            // below.
            var tickCountMultiplier = (uint)Marshal.ReadInt32((IntPtr)0x7FFE0000 + 4);
            uint lowPart;
            int lowBits, highBits;

            // We have to repeat the process if the value changes
            // while we're reading it. Must check high-part twice.
            do
            {
                lowPart = (uint)Marshal.ReadInt32(initialTickCount64Address);
                lowBits = Marshal.ReadInt32(initialTickCount64Address + 4);
                highBits = Marshal.ReadInt32(initialTickCount64Address + 8);
            }
            while (lowBits != highBits);

            // Join both parts to get the multiplied tick count.
            var multipliedTickCount = ((ulong)lowPart * tickCountMultiplier >> 24) + (((ulong)lowBits * tickCountMultiplier) << 8);
            // The result equals the 64-bit raw count times the multiplier, shifted right by 24
            // bits, computed per half so the high part's product needs no wider intermediate; for
            // example, raw 1000 with a multiplier of 2^24 gives 1000.
            return multipliedTickCount;
        }

        #endregion
    }
}
