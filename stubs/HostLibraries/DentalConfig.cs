// Stand-in for the host application's DentalConfig library, which is not to be had here: only the
// members the library calls, with plain behaviour. Settings are plain properties holding the
// defaults their callers expect; error reporting and statistics keep what they are given in memory;
// message boxes and notifications use plain WPF message boxes.
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace DentalConfig
{
    public static class ConfigBase
    {
        public static ApplicationSettings ApplicationSettings { get; set; } = new();

        public static Translation Translation { get; set; } = new();

        public static bool HasHardShutdownStarted { get; set; }
    }

    /// <summary>The host's settings. Times are in seconds, counts are counts.</summary>
    public class ApplicationSettings
    {
        public bool MaintenanceSoftLicenseAllowed { get; set; } = true;
        public bool PortalClientAllowUserToModifyShowAccountSelectionOnStartupOption { get; set; } = true;
        public bool PortalClientAlwaysShowLoginOnStartup { get; set; }
        public bool PortalClientApplyAccountSettingsBasedOnSessionType { get; set; }
        public bool PortalClientShowAccountSelectionOnStartup { get; set; }
        public bool PortalClientShowNotificationOnNonCriticalErrors { get; set; }
        public bool PortalClientShowWelcomeBackNotificationOnStartup { get; set; } = true;
        public bool PortalClientSkipWebview2RuntimeVerification { get; set; }
        public bool PortalClientSuggestLoginIfRefreshTokenIsInvalid { get; set; } = true;
        public bool PortalClientWebview2ContextMenuEnabled { get; set; }
        public bool PortalClientWebview2DevToolsEnabled { get; set; }
        public bool? PortalClientSessionTimerRefreshesPassiveAccounts { get; set; }
        public int PortalClientAccessSynchronizerLegacyWaitHandleTimeout { get; set; } = 30;
        public int PortalClientCommandQueueDisposalTimeout { get; set; } = 10;
        public int PortalClientLicenseEvaluationDueTime { get; set; } = 60;
        public int PortalClientLicenseEvaluationInterval { get; set; } = 3600;
        public int PortalClientSessionTimerDefaultDueTime { get; set; } = 300;
        public int PortalClientSessionTimerDueTimeAfterAccountLoginStateChanged { get; set; } = 5;
        public int PortalClientSessionTimerInitialDueTime { get; set; } = 10;
        public int PortalClientSuggestLoginAfterNumberOfDays { get; set; } = 7;
        public int PortalClientMaxRetryAttempts { get; set; } = 3;
        public double PortalClientDefaultRequestTimeout { get; set; } = 30;
        public double PortalClientInitialOAuthRequestTimeout { get; set; } = 10;
        public int ExoNotificationQRCodeMaxLetters { get; set; } = 1000;
        public string? PortalClientDatabaseName { get; set; }
        public string? PortalClientEnforceIdentityProvider { get; set; }
        public string? PortalClientLogLevel { get; set; }
        public string? PortalClientOverwriteDefaultStoragePath { get; set; }
        public string? PortalClientOverwriteEnforcedLoginFlow { get; set; }
        public string PortalClientSupportEmailAddress { get; set; } = "";
        public string UserSettingsFileFullName { get; set; } = "";
        public string UserSettingsStorageDir { get; set; } = "";
        public string VendorProductNameAndVersionAndEngineBuild { get; set; } = "";
    }

    /// <summary>No translations are held: a key translates to itself.</summary>
    public class Translation
    {
        public string this[string key] => key;

        public string StringFormat(string key, params object[] args) =>
            args.Length == 0 ? key : key + " " + string.Join(" ", args);

        public bool TryTranslate(string key, ref string value) => false;
    }

    public class ErrorReportTraceabilityMetaData
    {
        public string ErrorReportGuid { get; set; } = Guid.NewGuid().ToString();
        public DateTime? ErrorReportNow { get; set; } = DateTime.Now;
    }

    public class ErrorReport
    {
        public ErrorReport(Exception exception, string? message)
        {
            Exception = exception;
            Message = message;
        }

        public Exception Exception { get; }
        public string? Message { get; }
        public ErrorReportTraceabilityMetaData ErrorReportTraceabilityMetaData { get; } = new();
    }

    /// <summary>Keeps session events, metadata and reported exceptions in memory.</summary>
    public static class ErrorReporting
    {
        private static readonly ConcurrentQueue<string> Events = new();
        private static readonly ConcurrentDictionary<string, string> MetaData = new();
        private static readonly ConcurrentQueue<ErrorReport> Reports = new();

        public static string StartGuid { get; } = Guid.NewGuid().ToString();
        public static DateTime StartTime { get; } = DateTime.Now;
        public static bool QRCodeEnabled { get; set; } = true;
        public static int QRCodeMaxLetters { get; set; } = 1000;
        public static IEnumerable<string> SessionEvents => Events;
        public static IEnumerable<ErrorReport> ErrorReports => Reports;

        public static void AddSessionEvent(string message) => Events.Enqueue(message);

        public static void AddSessionEventForDentalCADRPC(string message, bool isError, string? requestReason) =>
            Events.Enqueue($"{message} (RPC, error={isError}, reason={requestReason})");

        public static void AddMetaData(string key, string value) => MetaData[key] = value;

        public static string? GetMetaData(string key) => MetaData.TryGetValue(key, out var value) ? value : null;

        public static void HandleException(Exception exception) => HandleException(exception, silent: false);

        public static void HandleException(Exception exception, bool silent) => Reports.Enqueue(new ErrorReport(exception, null));

        public static void HandleException(Exception exception, string message) => Reports.Enqueue(new ErrorReport(exception, message));

        public static void HandleExceptionHiddenButReportAsOnlineServiceError(Exception exception, string message) =>
            Reports.Enqueue(new ErrorReport(exception, message));
    }

    /// <summary>Usage statistics, counted in memory.</summary>
    public static class ExoAppInfo
    {
        private static readonly ConcurrentDictionary<string, uint> Usage = new();

        public static void StatisticsLogUsage(string featureName) => StatisticsLogUsageWithCount(featureName, 1);

        public static void StatisticsLogUsageWithCount(string featureName, uint count) =>
            Usage.AddOrUpdate(featureName, count, (_, old) => old + count);

        public static uint? GetStatisticsLogUsage(string featureName) =>
            Usage.TryGetValue(featureName, out var count) ? count : null;
    }

    /// <summary>Reads and writes string values under HKEY_CURRENT_USER\subKey (Windows only).</summary>
    public class RegistryEditorBase
    {
        private readonly string _subKey;

        public RegistryEditorBase(string subKey) => _subKey = subKey;

        public string? GetString(string name, string defaultValue)
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKey);
            return key?.GetValue(name, defaultValue) as string ?? defaultValue;
        }

        public void SetString(string name, string value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(_subKey);
            key.SetValue(name, value);
        }
    }

    public class ExoMessageBoxSetting
    {
        public string? QRCodeContent { get; set; }
    }

    public static class ExoMessageBoxWindow
    {
        public static string MessageBoxImageToIconKeyword(MessageBoxImage image) => image.ToString();
    }

    /// <summary>Plain WPF message boxes.</summary>
    public static class ExoMessageBox
    {
        public static MessageBoxResult Show(string text, string title, MessageBoxButton button, MessageBoxImage image) =>
            MessageBox.Show(text, title, button, image);

        public static MessageBoxResult Show(Window? owner, string text, string iconKeyword, string title, MessageBoxButton button,
            MessageBoxResult defaultResult, MessageBoxOptions options, ExoMessageBoxSetting? setting)
        {
            var message = string.IsNullOrEmpty(setting?.QRCodeContent) ? text : text + Environment.NewLine + setting.QRCodeContent;
            return owner == null
                ? MessageBox.Show(message, title, button, MessageBoxImage.None, defaultResult, options)
                : MessageBox.Show(owner, message, title, button, MessageBoxImage.None, defaultResult, options);
        }
    }

    public class ExoNotificationAction
    {
        public ExoNotificationAction(string text, ICommand command)
        {
            Text = text;
            Command = command;
        }

        public string Text { get; }
        public ICommand Command { get; }
    }

    /// <summary>Notifications are kept in memory; the host shows them in its own way.</summary>
    public static class ExoNotification
    {
        private static readonly ConcurrentQueue<string> Shown = new();

        public static IEnumerable<string> Notifications => Shown;

        public static void Show(string text, string title, MessageBoxImage image, bool autoClose = true,
            List<ExoNotificationAction>? actions = null, string? qrCodeContent = null) =>
            Shown.Enqueue($"{image}: {title}: {text}");

        public static string QRCodeGenerateExoNotificationQRAlwaysShow(string message, string tag, string level) =>
            $"{tag}|{level}|{message}";
    }

    public class ExoSplashScreen
    {
        public static TemporaryHideSplashScreenLock GetTemporaryHideSplashScreenLockOfCurrentSplashScreen() => new();

        /// <summary>The host shows no splash screen here, so there is nothing to hide.</summary>
        public sealed class TemporaryHideSplashScreenLock : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace DentalConfig.Utils
{
    using System.IO;

    public static class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(Exception? exception)
        {
            var messages = new List<string>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }

            return string.Join(" --> ", messages);
        }
    }

    public static class StreamUtils
    {
        /// <summary>Reads until count bytes are read or the stream ends; returns the bytes read.</summary>
        public static int ReadAtLeast(Stream stream, byte[] buffer, int offset, int count) =>
            stream.ReadAtLeast(buffer.AsSpan(offset, count), count, throwOnEndOfStream: false);
    }

    public static class SqliteIdentifierHelper
    {
        /// <summary>Returns the identifier if it is a plain SQL identifier, otherwise throws.</summary>
        public static string SanitizeIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier) || !(char.IsAsciiLetter(identifier[0]) || identifier[0] == '_') ||
                !identifier.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                throw new ArgumentException($"Invalid SQLite identifier: {identifier}", nameof(identifier));
            }

            return identifier;
        }
    }
}

namespace DentalConfig.Compression
{
    using System.IO;
    using System.IO.Compression;

    public static class Compressor
    {
        public static byte[] CompressBytes(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(data, 0, data.Length);
            }

            return output.ToArray();
        }
    }
}
