/*
 * Maps a priority name to the set of priorities a logger should enable: each list holds its named
 * level and the levels listed after it, and the parser picks one list by name.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public static class PriorityList
    {
        public static Priority[] Trace = new[] { Priority.Trace, Priority.Debug, Priority.Info, Priority.Warn, Priority.Error };
        public static Priority[] Debug = new[] { Priority.Debug, Priority.Info, Priority.Warn, Priority.Error };
        public static Priority[] Info  = new[] { Priority.Info, Priority.Warn, Priority.Error };
        public static Priority[] Warn  = new[] { Priority.Warn, Priority.Error };
        public static Priority[] Error = new[] { Priority.Error };

        public static bool IsSensitiveDataLoggingEnabled()
        {
            // Matches only an exact, case-sensitive command-line argument.
            return Environment.GetCommandLineArgs().Contains("/DebugPortalClientLogAndOutputAllInformationIncludingSensitiveInformation");
        }

        public static Priority[] ParsePriorityListFromString(string priorityLevelAsString)
        {
            // Parsing ignores case; unparsable text gives an empty list, as does a number that
            // matches none of the five cases below. The returned arrays are the shared static
            // ones, so a change to one is seen by every caller.
            if (Enum.TryParse<Priority>(priorityLevelAsString, true, out var priority) == false)
            {
                return Array.Empty<Priority>();
            }

            switch (priority)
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
            }

            return Array.Empty<Priority>();
        }
    }
}
