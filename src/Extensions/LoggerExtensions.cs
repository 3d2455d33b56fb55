
/*
 * Adds ILogger helpers that check IsPriorityEnabled before calling Write, so a message is written
 * only when its priority is enabled. It also decides whether sensitive data may be logged.
 */
namespace Welnodor.WebPortalClient.Extensions;

internal static class LoggerExtensions
{
    /// <summary>
    /// Both conditions must hold: Trace must be enabled and the TraceSensitiveData flag must be
    /// set. A null config counts as no flags, so the result is then false.
    /// </summary>
    public static bool CanLogSensitiveData(this ILogger self, IWebPortalConfig config)
    {
        var flags = config?.WebPortalClientFlags ?? WebPortalClientFlags.None;
        return self.IsPriorityEnabled(Priority.Trace) && flags.HasFlag(WebPortalClientFlags.TraceSensitiveData);
    }

    public static void Trace(this ILogger self, string message)
    {
        // Returning early skips the Write call entirely whenever this priority is switched off.
        if (!self.IsPriorityEnabled(Priority.Trace))
        {
            return;
        }

        self.Write(Priority.Trace, message);
    }

    public static void Debug(this ILogger self, string message)
    {
        if (!self.IsPriorityEnabled(Priority.Debug))
        {
            return;
        }

        self.Write(Priority.Debug, message);
    }

    public static void Info(this ILogger self, string message)
    {
        if (!self.IsPriorityEnabled(Priority.Info))
        {
            return;
        }

        self.Write(Priority.Info, message);
    }

    public static void Warn(this ILogger self, string message)
    {
        if (!self.IsPriorityEnabled(Priority.Warn))
        {
            return;
        }

        self.Write(Priority.Warn, message);
    }

    public static void Error(this ILogger self, string message)
    {
        if (!self.IsPriorityEnabled(Priority.Error))
        {
            return;
        }

        self.Write(Priority.Error, message);
    }
}
