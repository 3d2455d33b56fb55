/*
 * Adds leveled logging shortcuts to ILogger that ask the logger whether a priority is enabled
 * before writing, plus a check that decides whether sensitive data may be logged.
 */
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight;

namespace Welnodor.WebPortalClient.Extensions
{
    internal static class LoggerExtensions
    {
        public static bool CanLogSensitiveData(this ILogger self, IWebPortalConfig config)
        {
            // A null config or a null flag value falls back to 0; sensitive data is allowed only
            // when Trace priority is enabled and the TraceSensitiveData bit is set in the flags.
            var webPortalClientFlags = (WebPortalClientFlags)(config?.WebPortalClientFlags ?? 0);
            return self.IsPriorityEnabled(Priority.Trace) && webPortalClientFlags.HasFlag(WebPortalClientFlags.TraceSensitiveData);
        }

        /// <summary>
        /// Logs a trace message.
        /// </summary>
        public static void Trace(this ILogger self, string message)
        {
            // Each shortcut checks IsPriorityEnabled first so that a disabled level skips the
            // Write call; the message string has already been built by the caller at that point.
            if (self.IsPriorityEnabled(Priority.Trace))
            {
                self.Write(Priority.Trace, message);
            }
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        public static void Debug(this ILogger self, string message)
        {
            if (self.IsPriorityEnabled(Priority.Debug))
            {
                self.Write(Priority.Debug, message);
            }
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        public static void Info(this ILogger self, string message)
        {
            if (self.IsPriorityEnabled(Priority.Info))
            {
                self.Write(Priority.Info, message);
            }
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        public static void Warn(this ILogger self, string message)
        {
            if (self.IsPriorityEnabled(Priority.Warn))
            {
                self.Write(Priority.Warn, message);
            }
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void Error(this ILogger self, string message)
        {
            if (self.IsPriorityEnabled(Priority.Error))
            {
                self.Write(Priority.Error, message);
            }
        }
    }
}
