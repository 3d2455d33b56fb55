/*
 * Base for loggers that filter by priority and stamp each message before passing it to a
 * subclass's WriteCore. The enabled priorities are kept as a bitmask that can change after
 * construction, and GenericLogger turns any delegate into a logger.
 */
using System;
#nullable enable

namespace Welnodor.WebPortalClient
{
    public abstract class Logger : ILogger
    {
        /// <summary>
        /// Built with no priorities enabled, so every Write returns before formatting and the
        /// delegate never runs.
        /// </summary>
        public static ILogger Ignore { get; } = CreateGenericLogger((_, _) => { }, Array.Empty<Priority>());

        /// <summary>
        /// Bit n set means the priority with underlying value n is enabled.
        /// </summary>
        private int _priorities;

        public static Logger CreateGenericLogger(Action<Priority, string> write, params Priority[] priorities)
        {
            return new GenericLogger(write, priorities);
        }

        protected abstract void WriteCore(Priority priority, string message);

        protected Logger(params Priority[] priorities)
        {
            foreach (var priority in priorities)
            {
                _priorities |= ToFlag(priority);
            }
        }

        public void EnablePriority(Priority priority)
        {
            _priorities |= ToFlag(priority);
        }

        public void DisablePriority(Priority priority)
        {
            _priorities &= ~ToFlag(priority);
        }

        public bool IsPriorityEnabled(Priority priority)
        {
            var flag = ToFlag(priority);

            // ToFlag yields a single bit, so this is true exactly when that bit is set: value 2
            // checks mask bit 4 (binary 100).
            return (_priorities & flag) == flag;
        }

        public void Write(Priority priority, string message)
        {
            if (IsPriorityEnabled(priority) == false)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // The timestamp is UTC with milliseconds and uses the invariant culture, so it does
            // not vary with machine locale; the level is the enum name in upper case, and the
            // message follows the fixed WebPortalClient prefix.
            var utcTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            var logLevel = priority.ToString().ToUpper();

            var formattedMessage = $"{utcTime} {logLevel} WebPortalClient: {message}";

            WriteCore(priority, formattedMessage);
        }

        private static int ToFlag(Priority priority)
        {
            return 1 << (int)priority;
        }

        private sealed class GenericLogger : Logger
        {
            private readonly Action<Priority, string> _write;

            public GenericLogger(Action<Priority, string> write, params Priority[] priorities) :
                base(priorities)
            {
                _write = write;
            }

            protected override void WriteCore(Priority priority, string message)
            {
                _write(priority, message);
            }
        }
    }
}
