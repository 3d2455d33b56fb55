using System;
using System.Linq;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// The priorities of log messages, from the most verbose to the most severe.
    /// </summary>
    public enum Priority
    {
        /// <summary>
        /// Trace priority : very verbose.
        /// </summary>
        Trace,

        /// <summary>
        /// Debug priority
        /// </summary>
        Debug,

        /// <summary>
        /// Info priority.
        /// </summary>
        Info,

        /// <summary>
        /// Warning priority.
        /// </summary>
        Warn,

        /// <summary>
        /// Error priority.
        /// </summary>
        Error,
    }

    /// <summary>
    /// Defines the priority lists supported by the loggers.
    /// Each priority list is exposed as an array of <see cref="Priority"/> values.
    /// </summary>
    public static class PriorityList
    {
        /// <summary>
        /// Priority list that includes all priorities.
        /// </summary>
        public static Priority[] Trace =
        {
            Priority.Trace,
            Priority.Debug,
            Priority.Info,
            Priority.Warn,
            Priority.Error
        };

        /// <summary>
        /// Priority list that includes all priorities except <c>Trace</c>.
        /// </summary>
        public static Priority[] Debug = { Priority.Debug, Priority.Info, Priority.Warn, Priority.Error };

        /// <summary>
        /// Priority list that includes <c>Info, Warn, Error</c>.
        /// </summary>
        public static Priority[] Info = { Priority.Info, Priority.Warn, Priority.Error };

        /// <summary>
        /// Priority list that includes <c>Warn, Error</c>.
        /// </summary>
        public static Priority[] Warn = { Priority.Warn, Priority.Error };

        /// <summary>
        /// Priority list that includes <c>Error</c> only.
        /// </summary>
        public static Priority[] Error = { Priority.Error };

        /// <summary>
        /// Determines whether the command line argument
        /// /DebugPortalClientLogAndOutputAllInformationIncludingSensitiveInformation has been passed to the process.
        /// </summary>
        public static bool IsSensitiveDataLoggingEnabled()
        {
            // The match is exact and case-sensitive; any other spelling leaves the option off.
            return Environment.GetCommandLineArgs().Contains("/DebugPortalClientLogAndOutputAllInformationIncludingSensitiveInformation");
        }

        /// <summary>
        /// Returns the priority list for a priority name like <c>Debug</c> or <c>info</c> (case-insensitive),
        /// or an empty list if the name is not recognized.
        /// </summary>
        public static Priority[] ParsePriorityListFromString(string priorityLevelAsString)
        {
            // Case-insensitive; an unknown name yields an empty list, which turns logging off
            // entirely. Numeric text such as "2" also parses, and a value beyond Error falls to
            // the default case.
            if (!Enum.TryParse(priorityLevelAsString, true, out Priority priorityLevel))
            {
                return Array.Empty<Priority>();
            }
            
            switch (priorityLevel)
            {
                case Priority.Trace:
                    return Trace;
                case Priority.Debug:
                    return Debug;
                case Priority.Info:
                    return Info;
                case Priority.Warn:
                    return Warn;
                case Priority.Error:
                    return Error;
                default:
                    return Array.Empty<Priority>();
            }
        }
    }
}
