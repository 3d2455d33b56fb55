using System;
using System.Diagnostics;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Specifies a base logging strategy that should be configured from an external logging provider.
    /// </summary>
    public abstract class Logger : ILogger
    {
        /// <summary>
        /// Bit mask with one bit per priority; for example, Warn and Error give 8 | 16 = 24.
        /// </summary>
        private int _priorities;

        /// <summary>
        /// Constructor for logger that writes to given write function and list of priorities.
        /// </summary>
        /// <param name="write">function taking priority and message to write to log</param>
        /// <param name="priorities">priorities to write</param>
        /// <returns>the new logger</returns>
        public static Logger CreateGenericLogger(Action<Priority, string> write, params Priority[] priorities) => new GenericLogger(write, priorities);

        /// <summary>
        /// Gets a logger that is set up to do nothing.
        /// </summary>
        public static ILogger Ignore { get; } = CreateGenericLogger((_, _) => {});

        /// <summary>
        /// Initializes a <see cref="Logger"/> with the given enabled priorities.
        /// </summary>
        /// <param name="priorities">The list of priorities as defined by <see cref="PriorityList"/>.</param>
        protected Logger(params Priority[] priorities)
        {
            foreach (var priority in priorities)
            {
                // Duplicate priorities set the same bit again, so repeated values are harmless.
                _priorities |= ToFlag(priority);
            }
        }

        /// <summary>
        /// Enables the given priority.
        /// </summary>
        public void EnablePriority(Priority priority) => _priorities |= ToFlag(priority);

        /// <summary>
        /// Disables the given priority.
        /// </summary>
        public void DisablePriority(Priority priority) => _priorities &= ~ToFlag(priority);

        /// <summary>
        /// Determines whether a given priority is enabled.
        /// </summary>
        public bool IsPriorityEnabled(Priority priority)
        {
            var flag = ToFlag(priority);
            // Reads and writes of the mask are not atomic, so enabling and disabling from several
            // threads at once can lose a change.
            return (_priorities & flag) == flag;
        }

        /// <summary>
        /// Writes a time-stamped message with the given priority if that priority is enabled.
        /// </summary>
        public void Write(Priority priority, string message)
        {
            if (!IsPriorityEnabled(priority))
            {
                return;
            }
            
            // Empty or null messages are not written.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
                
            // Timestamps are UTC with invariant formatting so that log lines sort the same on any
            // machine culture.
            var dateAsString = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            var priorityAsString = priority.ToString().ToUpper();
            var formattedMessage = $"{dateAsString} {priorityAsString} WebPortalClient: {message}";
                
            WriteCore(priority, formattedMessage);
        }
        
        /// <summary>
        /// Writes a message with the given priority.
        /// </summary>
        protected abstract void WriteCore(Priority priority, string message);
        
        /// <summary>
        /// Shifts by the enum value: Trace maps to 1 and Error to 16, so the enum must stay below
        /// 32 members.
        /// </summary>
        private static int ToFlag(Priority priority) => 1 << (int) priority;
        
        #region Nested Types

        private sealed class GenericLogger : Logger
        {
            private readonly Action<Priority, string> _write;

            public GenericLogger(Action<Priority, string> write, params Priority[] priorities)
                : base(priorities)
            {
                _write = write;
            }

            protected override void WriteCore(Priority priority, string message)
            {
                _write(priority, message);
            }
        }

        #endregion
    }

    public sealed class TraceLogger : Logger
    {
        public TraceLogger(params Priority[] priorities) : base(priorities) { }

        protected override void WriteCore(Priority priority, string message)
        {
            // Goes to the trace listeners, so output appears only where a listener is configured.
            Trace.WriteLine(message);
        }
    }
}
