using DentalConfig;
using DentalConfig.ComponentSettings;
using DentalConfig.Enums;
using DentalConfig.Utils;
using DentalGUIHelper;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Resources;
using Welnodor.WebPortalClient.Services;
using Welnodor.WebPortalClient.Utils;
using Welnodor.WebPortalClient.View;
using Welnodor.WebPortalClient.ViewModel;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// A class that runs in the GUI thread and encapsulates a <see cref="WebPortalClient"/> instance.
    /// The service provides methods to open and close the login dialog and provides a settings view model instance.
    /// You should call the one and only instance using singleton pattern. Usage is <see cref="WebPortalService.Current"/>.
    /// </summary>
    public class WebPortalService : IDisposable
    {
        /// <summary>
        /// The web portal client.
        /// </summary>
        private readonly WebPortalClient _client;

        /// <summary>
        /// The view model for the settings view.
        /// </summary>
        private readonly AccountSettingsViewModel _settingsViewModel;

        /// <summary>
        /// The current login window.
        /// </summary>
        private LoginWindow _loginWindow;

        /// <summary>
        /// Whether this instance is disposed.
        /// </summary>
        private bool? _isDisposed;

        /// <summary>
        /// Initializes a new instance of the WebPortalService class.
        /// </summary>
        /// <param name="client">The web portal client.</param>
        /// <exception cref="ArgumentNullException">
        /// If any argument is null.
        /// </exception>
        private WebPortalService(WebPortalClient client)
        {
            // Every client event is wired before the settings view model exists, so an event
            // raised by the client during construction still reaches these handlers. The handlers
            // use _settingsViewModel only inside dispatcher callbacks, which run later.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _client.ClientError += OnClientError;
            _client.AccountLoggedIn += OnAccountLoggedIn;
            _client.AccountLoginSuggested += OnAccountLoginSuggested;
            _client.AccountLoginFailed += OnAccountLoginFailed;
            _client.AccountLoggedOut += OnAccountLoggedOut;
            _client.AccountLogoutFailed += OnAccountLogoutFailed;
            _client.ActiveAccountChanged += OnActiveAccountChanged;
            _client.AccountAdded += OnAccountAdded;
            _client.AccountRemoved += OnAccountRemoved;
            _settingsViewModel = new AccountSettingsViewModel(_client);
            // Seeds the login status and user hash metadata from the currently active account. A
            // null argument makes UpdateErrorReportingMetaData query the client itself.
            UpdateErrorReportingMetaData(null);
        }

        /// <summary>
        /// Gets or sets the one and only instance of this WebPortalService class.
        /// Is set to null either in main window cctor or in the dispose method.
        /// </summary>
        public static WebPortalService Current { get; private set; }

        /// <summary>
        /// Occurs when an account is logged in.
        /// </summary>
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;

        /// <summary>
        /// Occurs when an account should be logged in.
        /// </summary>
        public event EventHandler<AccountLoginSuggestedEventArgs> AccountLoginSuggested;

        /// <summary>
        /// Occurs when an account is logged out.
        /// </summary>
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;

        /// <summary>
        /// Occurs when an account failed to logout.
        /// </summary>
        public event EventHandler<AccountLogoutFailedEventArgs> AccountLogoutFailed;

        /// <summary>
        /// Occurs when the active account changed.
        /// </summary>
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        /// <summary>
        /// Gets a settings view model instance.
        /// You can display settings GUI elements if you want.
        /// </summary>
        public AccountSettingsViewModel Settings => _settingsViewModel;

        /// <summary>
        /// Gets an interface to allow interaction with the cloud.
        /// </summary>
        public ICloudOperationsService CloudOperations => _client.CloudOperations;

        /// <summary>
        /// Gets the web portal environment.
        /// </summary>
        public WebPortalEnvironment WebPortalEnvironment => _client.WebPortalConfig.WebPortalEnvironment;

        /// <summary>
        /// Gets the web portal base uri.
        /// </summary>
        public Uri WebPortalBaseUri => _client.WebPortalConfig.WebPortalBaseUri;

        /// <summary>
        /// Gets the last window title used to open the login window.
        /// </summary>
        public string LastLoginWindowTitle { get; private set; }

        /// <summary>
        /// Gets the last window title used to open the select account window.
        /// </summary>
        public string LastSelectAccountWindowTitle { get; private set; }

        /// <summary>
        /// Gets the current logged in user or last logged in user if no user is currently logged in.
        /// </summary>
        public string LastUserName
        {
            get
            {
                // _client is readonly and set to a non-null value in the only constructor, so this
                // guard never fires in practice.
                if (_client == null)
                {
                    return null;
                }

                // Any failure while reading the account store is reported and turned into null, so
                // callers of this getter never see an exception.
                try
                {
                    //first query current account
                    var account = _client.GetActiveAccount();
                    if (account != null)
                    {
                        return account.UserId;
                    }

                    //otherwise last account
                    return LastUserNames.LastOrDefault();
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the user ids of all known accounts ordered by their last login date.
        /// </summary>
        public List<string> LastUserNames
        {
            get
            {
                if (_client == null)
                {
                    return new List<string>();
                }

                // Read or decrypt failures are reported and turned into an empty list, never into
                // a thrown exception.
                try
                {
                    //order list of accounts for oldest last login date
                    return
                        _client.GetAccountList()
                            .OrderBy(i => i.LastLogin.GetValueOrDefault(DateTimeOffset.MinValue))
                            .Select(i => i.UserId)
                            .ToList();
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex);
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// Gets the current logged in user id hashed with the welnodor hash function. Or null, if no user is logged in.
        /// </summary>
        /// <remarks>
        /// We do not want to have personal data like an welnodor user id in our document stores.
        /// </remarks>
        public string HashUserIdForStatisticsIfUserLoggedIn
        {
            get
            {
                // Unlike LastUserName, this getter has no try/catch, so an exception from
                // GetActiveAccount reaches the caller.
                var account = _client.GetActiveAccount();
                //ensure meta data is up-to-date, e.g. not only tell it for logins
                UpdateErrorReportingMetaData(account);

                //check whether any user is logged in
                if (account != null && account.IsLoggedIn())
                {
                    //return hashed user id
                    return WebPortalStatistics.HashUserIdForStatistics(account.UserId);
                }

                // Null is returned both when there is no active account and when the active
                // account exists but is not logged in.
                return null;
            }
        }

        /// <summary>
        /// Gets the a unique ID of the client application
        ///
        /// To request access to the cloud we use client ids. The client ids are different for
        /// the different environments.
        /// </summary>
        public long ClientId => _client.ClientId;

        /// <summary>
        /// Gets a value indicating whether the login window is opened.
        /// </summary>
        public bool IsLoginWindowOpen { get; private set; }

        /// <summary>
        /// Creates the default configuration.
        /// <param name="webPortalEnvironment">
        /// Can be <see cref="WebPortalEnvironment.Development"/>, <see cref="WebPortalEnvironment.Staging"/>, or <see cref="WebPortalEnvironment.Production"/>.
        /// </param>
        /// </summary>
        /// <returns>
        /// The configuration; or null if an error occurred.
        /// </returns>
        public static WebPortalConfig CreateDefaultConfiguration(string webPortalEnvironment, WebPortalKeyConfiguration keyConfiguration)
        {
            // Both null and "" are rejected with ArgumentNullException, even though the doc
            // comment says null is returned on error.
            if (string.IsNullOrEmpty(webPortalEnvironment))
            {
                throw new ArgumentNullException(nameof(webPortalEnvironment));
            }

            // The name is parsed case-insensitively, so "staging" and "Staging" both match.
            // TryParse also accepts numeric strings such as "1" and maps them to the enum value
            // with that number.
            if (!Enum.TryParse(webPortalEnvironment, true, out WebPortalEnvironment wpEnv))
            {
                throw new WebPortalClientConfigurationException($"Webportal environment {webPortalEnvironment} is invalid", null);
            }

            return CreateDefaultConfiguration(wpEnv, keyConfiguration);
        }

        /// <summary>
        /// Creates the default configuration.
        /// <param name="webPortalEnvironment">
        /// Can be <see cref="WebPortalEnvironment.Development"/>, <see cref="WebPortalEnvironment.Staging"/>, or <see cref="WebPortalEnvironment.Production"/>.
        /// </param>
        /// </summary>
        /// <returns>
        /// The configuration; or null if an error occurred.
        /// </returns>
        public static WebPortalConfig CreateDefaultConfiguration(WebPortalEnvironment webPortalEnvironment, WebPortalKeyConfiguration keyConfiguration)
        {
            // A null key configuration throws at once, before any directory is created. This is
            // the only argument check in this overload.
            if (keyConfiguration == null)
            {
                throw new ArgumentNullException(nameof(keyConfiguration));
            }

            string webview2UserDataFolder;
            string webPortalClientDatabaseFullPath;
            string dataStorePath = null;
            // currentPath records which directory was being prepared, so the error message names
            // the path that failed.
            string currentPath = null;
            try
            {
                // A configured override storage path wins over the per-environment default path.
                if (!string.IsNullOrEmpty(ConfigBase.ApplicationSettings.PortalClientOverwriteDefaultStoragePath))
                {
                    dataStorePath = ConfigBase.ApplicationSettings.PortalClientOverwriteDefaultStoragePath;
                }
                else
                {
                    dataStorePath = WebPortalConfig.GetDefaultStoragePath(webPortalEnvironment);
                }

                // This check also catches a default path that comes back null or whitespace. The
                // exception it throws is caught just below and shown as a message box, so it never
                // leaves this method.
                if (string.IsNullOrWhiteSpace(dataStorePath))
                {
                    throw new WebPortalClientConfigurationException($"{nameof(ConfigBase.ApplicationSettings.PortalClientOverwriteDefaultStoragePath)} is null or empty", null);
                }

                currentPath = dataStorePath;
                // Directory.CreateDirectory creates missing parent directories too, and it
                // succeeds without error if the directory already exists.
                if (!Directory.Exists(dataStorePath))
                {
                    Directory.CreateDirectory(dataStorePath);
                }

                var webPortalClientDatabaseName = ConfigBase.ApplicationSettings.PortalClientDatabaseName;

                // An empty database name setting falls back to the default file name inside the
                // data store folder.
                if (string.IsNullOrEmpty(webPortalClientDatabaseName))
                {
                    webPortalClientDatabaseName = "webportalclient.db";
                }

                webPortalClientDatabaseFullPath = Path.Combine(dataStorePath, webPortalClientDatabaseName);
                // The WebView2 user data lives in a subfolder of the same data store, so switching
                // environments or the override path also separates the browser profiles.
                webview2UserDataFolder = Path.Combine(dataStorePath, "WV2.Data");
                currentPath = webview2UserDataFolder;
                if (!Directory.Exists(webview2UserDataFolder))
                {
                    Directory.CreateDirectory(webview2UserDataFolder);
                }
            }
            catch (Exception ex)
            {
                // Storage setup failures are shown to the user and returned as null; they do not
                // propagate as exceptions. Callers must therefore check for null before passing
                // the result to Initialize, which throws on a null configuration.
                ExoMessageBox.Show(
                    ConfigBase.Translation.StringFormat("WebPortalErrorCreatingClientDataStorage", currentPath, " Exception: " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)),
                    ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }

            // ClientVersion reports the version of this assembly, not the version of the hosting
            // application.
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

            // Every remaining value is read from application settings at the moment this method is
            // called. Later changes to those settings do not reach a config object that was
            // already created.
            return new WebPortalConfig
            {
                WebPortalEnvironment = webPortalEnvironment,
                ClientId = WebPortalConfig.GetWebPortalApplicationId(webPortalEnvironment),
                ClientVersion = assemblyVersion.ToString(),
                WebPortalBaseUri = WebPortalConfig.GetWebPortalBaseUrl(webPortalEnvironment),
                DataStorePath = webPortalClientDatabaseFullPath,
                SuggestLoginAfterRefreshFails = ConfigBase.ApplicationSettings.PortalClientSuggestLoginIfRefreshTokenIsInvalid,
                SuggestLoginAfterNumberOfDays = ConfigBase.ApplicationSettings.PortalClientSuggestLoginAfterNumberOfDays,
                CommandQueueDisposalTimeout = ConfigBase.ApplicationSettings.PortalClientCommandQueueDisposalTimeout,
                AccessSynchronizerLegacyWaitHandleTimeout = ConfigBase.ApplicationSettings.PortalClientAccessSynchronizerLegacyWaitHandleTimeout,
                SessionTimerInitialDueTime = ConfigBase.ApplicationSettings.PortalClientSessionTimerInitialDueTime,
                SessionTimerDefaultDueTime = ConfigBase.ApplicationSettings.PortalClientSessionTimerDefaultDueTime,
                SessionTimerDueTimeAfterAccountLoginStateChanged = ConfigBase.ApplicationSettings.PortalClientSessionTimerDueTimeAfterAccountLoginStateChanged,
                SessionTimerRefreshesPassiveAccounts = ConfigBase.ApplicationSettings.PortalClientSessionTimerRefreshesPassiveAccounts ?? true,
                ApplicationSettingsProviderName = ConfigBase.ApplicationSettings.GetType().Name,
                ApplicationUserSettingsFilePath = ConfigBase.ApplicationSettings.UserSettingsFileFullName,
                ApplicationUserSettingsDirectory = ConfigBase.ApplicationSettings.UserSettingsStorageDir,
                BrowserConfig = new BrowserConfig
                {
                    BrowserExecutableFolder = null,
                    UserDataFolder = webview2UserDataFolder,
                    IsContextMenuEnabled = ConfigBase.ApplicationSettings.PortalClientWebview2ContextMenuEnabled,
                    IsDevToolsEnabled = ConfigBase.ApplicationSettings.PortalClientWebview2DevToolsEnabled
                },
                WebPortalApiClientConfig = new WebPortalApiClientConfig
                {
                    RequestTimeout = TimeSpan.FromSeconds(ConfigBase.ApplicationSettings.PortalClientDefaultRequestTimeout),
                    InitialOAuthRequestTimeout = TimeSpan.FromSeconds(ConfigBase.ApplicationSettings.PortalClientInitialOAuthRequestTimeout),
                    MaxRetries = ConfigBase.ApplicationSettings.PortalClientMaxRetryAttempts
                },
                KeyProvider = new KeyProvider(keyConfiguration, webPortalEnvironment),
                WebPortalClientFlags = PriorityList.IsSensitiveDataLoggingEnabled() ? WebPortalClientFlags.EnableAdditionalLoggingContainingSensitiveData : WebPortalClientFlags.None
            };
        }

        /// <summary>
        /// Initializes the welnodor web portal service.
        /// You have to provide a logger instance to receive logging output.
        /// Make sure that you only enable high log levels for testing purposes because it could become too much data.
        /// </summary>
        /// <returns>The web portal service.</returns>
        /// <param name="configuration">The configuration.</param>
        /// <param name="appInfo">The app info.</param>
        /// <exception cref="ArgumentException">
        /// Or <see cref="ArgumentNullException"/>, if an argument is invalid.
        /// </exception>
        /// <exception cref="DataStoreDecryptionFailedException">
        /// If any data cannot be decrypted from previously encrypted user/portal/oauth data.
        /// This there should be the inner exceptions.
        /// </exception>
        /// <exception cref="Exception">
        /// Or any other exception, if the creation fails for other reasons.
        /// </exception>
        public static WebPortalService Initialize(WebPortalConfig configuration, WebPortalAppInfo appInfo)
        {
            // The log levels come from the PortalClientLogLevel setting, which this method parses
            // into the priority list for the trace logger.
            Priority[] priorityList = PriorityList.ParsePriorityListFromString(ConfigBase.ApplicationSettings.PortalClientLogLevel);
            return Initialize(configuration, appInfo, new TraceLogger(priorityList));
        }

        /// <summary>
        /// Initializes the welnodor web portal service.
        /// You have to provide a logger instance to receive logging output.
        /// Make sure that you only enable high log levels for testing purposes because it could become too much data.
        /// </summary>
        /// <returns>The web portal service.</returns>
        /// <param name="configuration">The configuration.</param>
        /// <param name="appInfo">The app info.</param>
        /// <param name="logger">The logger or null, if nothing should be logged out.</param>,
        /// <exception cref="ArgumentException">
        /// Or <see cref="ArgumentNullException"/>, if an argument is invalid.
        /// </exception>
        /// <exception cref="DataStoreDecryptionFailedException">
        /// If any data cannot be decrypted from previously encrypted user/portal/oauth data.
        /// This there should be the inner exceptions.
        /// </exception>
        /// <exception cref="Exception">
        /// Or any other exception, if the creation fails for other reasons.
        /// </exception>
        public static WebPortalService Initialize(WebPortalConfig configuration, WebPortalAppInfo appInfo, ILogger logger)
        {
            // The session event is recorded before the argument checks, so even a failed call
            // leaves a trace in error reporting.
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.Initialize");
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Initialize is idempotent. A second call returns the existing instance and ignores
            // the new configuration, appInfo and logger.
            if (Current != null)
            {
                return Current;
            }

            // A null logger is replaced by a no-op logger, so the code below can call logger
            // methods without null checks.
            logger = logger ?? Logger.Ignore;

            //statistics and log base url
            string baseUrl = configuration?.WebPortalBaseUri.ToString();
            ErrorReporting.AddMetaData("WebPortalClient.BaseUrl", baseUrl);
            // The base URL becomes part of the usage key, so statistics are counted separately for
            // each environment.
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.BaseUrl_" + baseUrl);

            //check webview runtime installed
            if (!ConfigBase.ApplicationSettings.PortalClientSkipWebview2RuntimeVerification)
            {
                try
                {
                    // A missing or too-old runtime causes a message box and a null return. Callers
                    // must handle null as well as exceptions.
                    VerifyIsWebView2RuntimeInstalledOrThrow(logger);
                }
                catch (Exception ex)
                {
                    ExoMessageBox.Show(
                        ConfigBase.Translation.StringFormat("WebPortalErrorIsWebView2RuntimeInstalled", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)),
                        ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    ErrorReporting.HandleException(ex, "WebView2RuntimeNotFoundException" + ex.Message);
                    return null;
                }
            }

            //instantiate client
            try
            {
                try
                {
                    // Current is assigned only after the client and the service have been fully
                    // built. A constructor that throws therefore leaves Current null, and a later
                    // call can try again.
                    Current = new WebPortalService(new WebPortalClient(configuration, logger, appInfo));
                }
                catch (DataStoreDecryptionFailedException ex)
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDecrypt");
                    logger.Warn($"Decryption of one or more database entries failed. {ex}");
                    //report as online service error to match exceptions of later refresh session errors
                    ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(ex, "WebPortalClient.WebPortalService.Initialize.DataStoreDecryptionFailed");
                    // The retry resets the database, which discards every stored account and
                    // session. The user has to log in again. An exception thrown by this second
                    // attempt falls through to the outer catch below.
                    configuration.ResetDatabase = true; //throws out previous decrypted data and allows program usage
                    Current = new WebPortalService(new WebPortalClient(configuration, logger, appInfo));
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Error occurred during initialization of web portal service. {ex}");
                ErrorReporting.AddMetaData("WebPortalClient.Created", "false");
                //report as online service error to match exceptions of later refresh session errors
                ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(ex, "WebPortalClient.WebPortalService.Initialize");
                // The exception is rethrown after reporting, so on this path Initialize throws
                // instead of returning null.
                throw;
            }

            logger.Info("Web portal service initialized successfully");
            ErrorReporting.AddMetaData("WebPortalClient.Created", "true");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.Created");
            return Current;
        }

        /// <summary>
        /// Gets a valid authentication info or null, if the authentication failed.
        /// </summary>
        /// <param name="desiredValidTimeOfTheAuthenticationToken">This can be set to the desired authentication token valid time span.
        /// If not set, <see cref="WebPortalClient.DefaultAuthenticationTokenValidityTimeSpan"/> is used as desired time.
        /// You have to set it to <see cref="TimeSpan.Zero"/> to get the non extended access token.</param>
        /// <exception cref="InvalidOperationException">
        /// If the client is stopped.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// If a mandatory argument is null.
        /// </exception>
        public Task<IAuthenticationInfo> GetAuthenticationInfoAsync(TimeSpan? desiredValidTimeOfTheAuthenticationToken = null)
        {
            // A null argument selects the client's default validity span. TimeSpan.Zero requests
            // the token without extension.
            return _client.GetAuthenticationInfoAsync(desiredValidTimeOfTheAuthenticationToken);
        }

        /// <summary>
        /// Opens the account profile view in the windows default browser. 
        /// If you plan to use <paramref name="cloudOperation"/> make sure that it is in the pickedup cloud feature list.
        /// </summary>
        /// <param name="reason">The reason for opening the web a browser. This is tracked on the web page. This can be a handy tracking value e.g. for advertising or maintenance messages.  </param>
        /// <param name="cloudOperation">The optional cloud operation name, e.g. validateOrder,orderOnline. You can also provide such a cloud url URL. This will be passed later e.g. as 'formType' or 'cloudServiceType' parameter.</param>
        /// <param name="cloudOperationUuid">The optional cloud operation uuid. This Uuid is context related e.g. the order UUID for a cloud order.</param>
        /// <param name="checkData">An opaque string that gets returned as query string to the redirect URI after authorization is complete. Can be the cloud operation state data.</param>
        /// <returns>
        /// True if the action should succeed.
        /// We can't validate whether the external link is really loaded.
        /// </returns>
        /// <remarks>
        /// To allow navigation to the correct url, the identity provider of the user must be "welnodor" at the moment.
        /// </remarks>
        public bool OpenAccountProfileInDefaultBrowser(string reason, string cloudOperation = "", string cloudOperationUuid = "", string checkData = "")
        {
            // Without an active account this overload returns false and opens nothing.
            IAccount account = _client.GetActiveAccount();
            if (account == null)
            {
                return false;
            }

            return OpenAccountProfileInDefaultBrowser(account, reason, cloudOperation, cloudOperationUuid, checkData);
        }

        /// <summary>
        /// Opens the account profile view in the windows default browser. 
        /// If you plan to use <paramref name="cloudOperation"/> make sure that it is in the pickedup cloud feature list.
        /// </summary>
        /// <param name="account">The account to use the session from.</param>
        /// <param name="reason">The reason for opening the web a browser. This is tracked on the web page. This can be a handy tracking value e.g. for advertising or maintenance messages.  </param>
        /// <param name="cloudOperation">The optional cloud operation name, e.g. validateOrder,orderOnline. You can also provide such a cloud url URL. This will be passed later e.g. as 'formType' or 'cloudServiceType' parameter.</param>
        /// <param name="cloudOperationUuid">The optional cloud operation uuid. This Uuid is context related e.g. the order UUID for a cloud order.</param>
        /// <param name="checkData">An opaque string that gets returned as query string to the redirect URI after authorization is complete. Can be the cloud operation state data.</param>
        /// <returns>
        /// True if the action should succeed.
        /// We can't validate whether the external link is really loaded.
        /// </returns>
        /// <remarks>
        /// To allow navigation to the correct url, the identity provider of the user must be "welnodor" at the moment.
        /// </remarks>
        public bool OpenAccountProfileInDefaultBrowser(IAccount account, string reason, string cloudOperation = "", string cloudOperationUuid = "", string checkData = "")
        {
            // The session and real-identity checks run first. Without them the escaping below
            // would see null values from an account that has no session.
            if (!CanOpenAccountProfileInDefaultBrowser(account))
            {
                return false;
            }

            if (string.IsNullOrEmpty(reason))
            {
                // An empty reason is replaced with the literal text "Unkown", so the reason
                // parameter in the query is never empty.
                reason = "Unkown";
            }

            // extendedLog is used only in logs and session events, not in the URL. Each present
            // value is added with a leading ", " so it follows the closing fields of the message.
            // Example: cloudOperation "orderOnline" gives ", CloudOperation=orderOnline".
            var extendedLog = "";
            if (!string.IsNullOrEmpty(cloudOperation))
            {
                extendedLog = extendedLog + ", CloudOperation=" + cloudOperation;
            }
            if (!string.IsNullOrEmpty(cloudOperationUuid))
            {
                extendedLog = extendedLog + ", CloudOperationUuid=" + cloudOperationUuid;
            }
            if (!string.IsNullOrEmpty(checkData))
            {
                extendedLog = extendedLog + ", CheckData=" + checkData;
            }

            try
            {
                // The user id is hashed in the log and event text, but it is sent in the URL below
                // as plain text.
                ErrorReporting.AddSessionEvent($"WebPortalClient.OpenAccountProfileInDefaultBrowser (Reason={reason}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{extendedLog})");
                _client.Logger.Trace($"Open account profile in default browser (Reason={reason}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{extendedLog})");
                IWebPortalConfig c = _client.WebPortalConfig;

                // Every value is passed through Uri.EscapeDataString. A null UserId,
                // IdentityProvider, SessionUuid or config string throws ArgumentNullException, and
                // the catch below turns that into a false return.
                List<string> queryArguments = new List<string>
                {
                    "reason=" + Uri.EscapeDataString(reason.ToString()),
                    "username=" + Uri.EscapeDataString(account.UserId),
                    "identityProvider=" + Uri.EscapeDataString(account.IdentityProvider),
                    "sessionUuid=" + Uri.EscapeDataString(account.SessionUuid),
                    "vendorProductName=" + Uri.EscapeDataString(c.VendorProductName),
                    "applicationVersion=" + Uri.EscapeDataString(c.ApplicationVersion),
                    "engineBuild=" + Uri.EscapeDataString(c.EngineBuild.ToString()),
                    "cid=" + Uri.EscapeDataString(c.ApplicationCID.ToString()),
                    "clientVersion=" + Uri.EscapeDataString(c.ClientVersion)
                };

                // Optional parameters are added to the query only when they are non-empty, so an
                // empty value never appears as an empty key.
                if (!string.IsNullOrEmpty(c.ApplicationBranch))
                {
                    queryArguments.Add("applicationBranch=" + Uri.EscapeDataString(c.ApplicationBranch));
                }

                if (!string.IsNullOrEmpty(cloudOperation))
                {
                    queryArguments.Add("cloudOperation=" + Uri.EscapeDataString(cloudOperation));
                }

                if (!string.IsNullOrEmpty(cloudOperationUuid))
                {
                    queryArguments.Add("cloudOperationUuid=" + Uri.EscapeDataString(cloudOperationUuid));
                }

                if (!string.IsNullOrEmpty(checkData))
                {
                    queryArguments.Add("checkData=" + Uri.EscapeDataString(checkData));
                }

                // The query is appended directly after the base URI with "?". If the base URI
                // already contains a query string, the result would hold a second "?".
                string url = WebPortalBaseUri.ToString() + "?" + string.Join("&", queryArguments);
                // UseShellExecute is required on .NET 6 for a URL to open in the default browser.
                // With false, Process.Start treats the URL as an executable and fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                // True only means the shell accepted the URL. Whether the page actually loaded is
                // not checked.
                return true;
            }
            catch (Exception ex)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.OpenAccountProfileInDefaultBrowser Failed");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSOpenProfileInBrowser");
                _client.Logger.Warn($"Open account profile in default browser failed (Reason={reason}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{extendedLog}). {ex}");
                return false;
            }
        }

        /// <summary>
        /// Gets whether an account is logged in and has a valid session to open the account profile view in the windows default browser.
        /// If you plan to use cloud operations make sure that it is in the pickedup cloud feature list.
        /// </summary>
        /// <returns>
        /// True if the action should succeed.
        /// We can't validate whether the external link is really loaded.
        /// </returns>
        public bool CanOpenAccountProfileInDefaultBrowser()
        {
            IAccount account = _client.GetActiveAccount();
            if (account == null)
            {
                return false;
            }

            return CanOpenAccountProfileInDefaultBrowser(account);
        }

        /// <summary>
        /// Gets whether an account is logged in and has a valid session to open the account profile view in the windows default browser.
        /// If you plan to use cloud operations make sure that it is in the pickedup cloud feature list.
        /// </summary>
        /// <param name="account">The account to use the session from.</param>
        /// <returns>
        /// True if the action should succeed.
        /// We can't validate whether the external link is really loaded.
        /// </returns>
        public bool CanOpenAccountProfileInDefaultBrowser(IAccount account)
        {
            // The null-conditional plus "!= true" turns a null account into false without a
            // separate null check.
            if (account?.HasSession != true || !account.HasRealIdentity)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the current active account. Or null, if no user is logged in.
        /// </summary>
        public IAccount GetActiveAccount()
        {
            return _client.GetActiveAccount();
        }

        /// <summary>
        /// Gets the account of the specified user or null.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="identityProvider">The identity provider.</param>
        /// <remarks>
        /// This should primarily be used for online cloud purposes.
        /// Only use the standard welnodor account for offline usage.
        /// </remarks>
        public IAccount GetAccount(string userId, string identityProvider)
        {
            return _client.GetAccount(userId, identityProvider);
        }

        /// <summary>
        /// Gets the account or null.
        /// </summary>
        /// <param name="accountId">The account id as provided by this account.</param>
        /// <exception cref="Exception">
        /// If data cannot be decrypted.
        /// </exception>
        public IAccount GetAccount(long accountId)
        {
            return _client.GetAccount(accountId);
        }

        /// <summary>
        /// Queries whether the user is logged in and presence of a refresh token saying it's an entitled user, but offline tokens can be expire introducing a potential error whenever future online operations are requested.
        /// </summary>
        /// <returns>Whether the user is logged in at the moment.</returns>
        public bool IsUserLoggedIn()
        {
            // This check also refreshes the error reporting metadata as a side effect.
            var account = _client.GetActiveAccount();
            //ensure meta data is up-to-date, even if it wasn't updated yet
            UpdateErrorReportingMetaData(account);
            return account != null && account.IsLoggedIn();
        }

        /// <summary>
        /// Initiates a logout.
        /// </summary>
        /// <returns>Returns true if logged out, or false if logout failed or the user was already logged out.</returns>
        /// <remarks>
        /// Before the logout, a dummy login window will be shown, which can also prevent the first login to access 
        /// the web portal. For this, there has to be an identity provider specified.
        /// The identity provider "google" or "windows_live_id" will only work, if the associated identity can recognized
        /// in this windows session! 
        /// Otherwise the cached user name and password will be used to authenticate automatically. If you don't want to
        /// see the login window at all, you can specify identity provider "welnodor".
        /// </remarks>
        public async Task<bool> LogoutUserAsync()
        {
            var account = GetActiveAccount();
            if (account == null)
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync NoActiveUser");
                return false;
            }

            // The overload below looks the account up again by id, so its login state is checked a
            // second time.
            return await LogoutUserAsync(account.Id);
        }

        /// <summary>
        /// Initiates a logout.
        /// </summary>
        /// <returns>Returns true if logged out, or false if logout failed or the user was already logged out.</returns>
        /// <remarks>
        /// Before the logout, a dummy login window will be shown, which can also prevent the first login to access 
        /// the web portal. For this, there has to be an identity provider specified.
        /// The identity provider "google" or "windows_live_id" will only work, if the associated identity can recognized
        /// in this windows session! 
        /// Otherwise the cached user name and password will be used to authenticate automatically. If you don't want to
        /// see the login window at all, you can specify identity provider "welnodor".
        /// </remarks>
        public async Task<bool> LogoutUserAsync(long accountId)
        {
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync");
            // The shutdown mode is saved before anything else, so the finally block always
            // restores it, including on the early return.
            ShutdownMode lastShutdownMode = Application.Current.ShutdownMode;
            try
            {
                if (GetAccount(accountId)?.IsLoggedIn() != true)
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync UserNotLoggedIn");
                    return false;
                }

                // With no open windows, closing the helper window could end the WPF application
                // under the default shutdown mode. OnExplicitShutdown prevents that while this
                // method runs.
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                //ensure login window is open to finish the login process visually
                if (_loginWindow == null && Application.Current.Dispatcher != null)
                {
                    LoginViewModel loginViewModel = new LoginViewModel(_client, null, null, null)
                    {
                        IsNavigationEnabled = false
                    };
                    // The window is created on the UI thread. Awaiting the DispatcherOperation
                    // waits until the window exists before the logout starts.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _loginWindow = new LoginWindow();
                        _loginWindow.Title = string.Empty;
                        _loginWindow.ShowInTaskbar = false;
                        _loginWindow.ShowActivated = false;
                        _loginWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        // The window is placed far outside the virtual screen, and Show() followed
                        // by Hide() realizes it without the user seeing it. Top is based on the
                        // screen height, not the screen top. Example: a 1080-pixel-high screen
                        // gives Top = 2080.
                        _loginWindow.Left = SystemParameters.VirtualScreenLeft + 1000;
                        _loginWindow.Top = SystemParameters.VirtualScreenHeight + 1000;
                        _loginWindow.DataContext = loginViewModel;
                        _loginWindow.Show();
                        _loginWindow.Hide();
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }

                //perform logout
                IAccount logoutResult = await _client.LogoutAccountAsync(accountId);
                // A null result, or an account that still reports logged in, counts as a failed
                // logout.
                if (logoutResult != null && !logoutResult.IsLoggedIn())
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LogoutUser");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LogoutUser_" + WebPortalStatistics.HashUserIdForStatistics(logoutResult.UserId));
                    UpdateErrorReportingMetaData(logoutResult);
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync LogoutSucceeded");
                    return true;
                }

                UpdateErrorReportingMetaData(logoutResult);
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync LogoutFailed");
                return false;
            }
            finally
            {
                try
                {
                    // Dispose errors are swallowed so that restoring the shutdown mode below
                    // always runs.
                    _loginWindow?.Dispose();
                    _loginWindow = null;
                }
                catch (Exception)
                {
                }

                Application.Current.ShutdownMode = lastShutdownMode;
            }
        }

        /// <summary>
        /// Queries whether an user is logged in. If not, a login dialog is shown, so any has to log in now.
        /// </summary>
        /// <param name="userId">
        /// User ID to login (or no value if empty/null).
        /// </param>
        /// <param name="identityProvider">Identity provider (or no value if empty/null).</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">If the login window should always be tried to show, even if the user is already logged in somehow. If set, then the default behaviour depending on PortalClientAlwaysShowLoginOnStartup is overridden.</param>
        /// <param name="EnforceValidRefreshTokenForCloudConnectionMode">
        /// If valid login data is required for cloud connection. This should only be relevant for apps that require online access or connect to the cloud.
        /// This will override <see cref="WebPortalConfig.EnforceValidRefreshTokenForCloudConnectionMode"/>.
        /// A null value means taking the value over from the current web portal configuration settings.
        /// </param>
        /// <returns>Returns true if the user is logged in, false otherwise (= login window was cancelled).</returns>
        /// <exception cref="ArgumentNullException">If config is null.</exception>
        public async Task<bool> LoginUserAsync(string userId = null, string identityProvider = null, bool? forceShowLoginWindowEvenIfLoggedIn = null, bool? EnforceValidRefreshTokenForCloudConnectionMode = null)
        {
            // An empty identity provider defaults to "welnodor". This default is used only when
            // userId is given.
            if (string.IsNullOrEmpty(identityProvider))
            {
                identityProvider = "welnodor";
            }

            if (EnforceValidRefreshTokenForCloudConnectionMode == null)
            {
                // A null override takes the value from the current web portal configuration.
                EnforceValidRefreshTokenForCloudConnectionMode = _client.WebPortalConfig.EnforceValidRefreshTokenForCloudConnectionMode;
            }

            bool isLoggedIn = false;
            bool isLoginWindowShown = false;
            if (!string.IsNullOrEmpty(userId))
            {
                Account nextAccount = _client.GetAccount(userId, identityProvider);
                // An account that is already logged in needs no dialog. It is only made active if
                // it is not active yet.
                if (nextAccount != null && nextAccount.IsLoggedIn()) //active no longer required here: we suggest the option to confirm the login
                {
                    //this is a bit absurd, but if we login a user that he was asked to login, his account is not yet active and we are done
                    if (!nextAccount.IsActive)
                    {
                        _client.ActivateAccount(nextAccount.Id);
                    }

                    isLoggedIn = true;
                }
                else
                {
                    //show specialized login window
                    string title = ConfigBase.Translation.StringFormat("WebPortalLoginWithUserWindowTitle", userId, _client.WebPortalConfig.ApplicationTitle);
                    // The out value records whether the dialog was actually shown. The
                    // refresh-token check below is skipped in that case.
                    isLoggedIn = this.ShowLoginWindow(title, true, userId, identityProvider, out isLoginWindowShown);
                }
            }
            else //anonymous login
            {
                var accounts = _client.GetAccountList();
                var hasActiveAccount = accounts.Any(i => i.IsActive);
                var hasLoggedInAccount = accounts.Any(i => i.IsLoggedIn());
                // The selection dialog opens when several accounts exist and the setting asks for
                // it, or when accounts are logged in but none is active. The selection path never
                // sets isLoginWindowShown.
                if ((accounts.Count > 1 && ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup) ||
                    (accounts.Count >= 1 && !hasActiveAccount && hasLoggedInAccount))
                {
                    //if more than one account and a setting says we have to do account selection or missing active account exists but logged in account
                    isLoggedIn = this.ShowSelectAccountWindow(null);
                }
                else
                {
                    //show default login window
                    string loginTitle = ConfigBase.Translation.StringFormat("WebPortalLoginWindowTitle", _client.WebPortalConfig.ApplicationTitle);
                    // This passes null for the identity provider, so ShowLoginWindow falls back to
                    // "welnodor" itself.
                    isLoggedIn = this.ShowLoginWindow(loginTitle, forceShowLoginWindowEvenIfLoggedIn, null, null, out isLoginWindowShown);

                    //shows a friendly notification if we login again with an existing account to welcome them back
                    if (ConfigBase.ApplicationSettings.PortalClientShowWelcomeBackNotificationOnStartup &&
                        !ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup &&
                        accounts.Count > 1 &&
                        isLoggedIn)
                    {
                        var account = _client.GetActiveAccount();
                        // The account must appear in the list read before the login. An account
                        // that was created by this login is skipped.
                        if (account != null && account.HasRealIdentity && account.HasUserDetails && accounts.Any(i => i.Id == account.Id))
                        {
                            var firstName = account.Details.FirstName;
                            if (Application.Current.Dispatcher != null)
                            {
                                // The notification is queued at ApplicationIdle priority, so it
                                // appears after startup work has settled instead of over the login
                                // flow.
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    string title = ConfigBase.Translation["WebPortalNotification.WelcomeBack.Title"];
                                    ExoNotification.Show(ConfigBase.Translation.StringFormat("WebPortalNotification.WelcomeBack", firstName), title, MessageBoxImage.Information, true);
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            }
                        }
                    }
                }
            }

            //if valid login data is required for the cloud connection, do additional check for valid refresh token
            if (EnforceValidRefreshTokenForCloudConnectionMode == true && isLoggedIn && !isLoginWindowShown)
            {
                // isLoggedIn being true at this point implies an active, logged-in account. The
                // code dereferences it without a null check.
                Account account = _client.GetActiveAccount();

                //do not login the user if no session or the session has no valid refresh token to enforce valid refresh token
                bool needLoginWindow = false;
                // Every local test is done first. The slower token request below runs only when
                // the local session state looks usable.
                if (account.Session == null || !account.Session.IsValid() || account.Session.IsRefreshTokenInvalid == true)
                {
                    needLoginWindow = true;
                }
                else
                {
                    //check if refresh will succeed, e.g. will yield a valid authentication token (this will potentially take some seconds)
                    IAuthenticationInfo authToken = await _client.GetAuthenticationInfoAsync();
                    // The session is checked again after the await, because getting the token can
                    // mark the refresh token invalid.
                    if (authToken == null || string.IsNullOrWhiteSpace(authToken.AccessToken) || account.Session == null || account.Session.IsRefreshTokenInvalid == true)
                    {
                        needLoginWindow = true;
                    }
                }

                if (needLoginWindow)
                {
                    //show specialized login window
                    string title = ConfigBase.Translation.StringFormat("WebPortalLoginWithUserWindowTitle", account.UserId, _client.WebPortalConfig.ApplicationTitle);
                    // The forced dialog for the same user replaces the result. Cancelling it
                    // returns false even though a session existed.
                    isLoggedIn = this.ShowLoginWindow(title, true, account.UserId, account.IdentityProvider);
                }
            }

            // The client is started only after a successful login. A failed or cancelled login
            // leaves it stopped.
            if (isLoggedIn && !_client.IsStarted)
            {
                await _client.StartAsync();
            }

            return isLoggedIn;
        }

        /// <summary>
        /// Opens the select account dialog. This is usually done if you start the application for the first time without any user account
        /// being logged in.
        /// </summary>
        /// <param name="windowTitle">The optional title of the window. If null or empty, a default window title will be used:
        /// <c>Login to welnodor - (Your App's Title)</c>.</param>
        /// <returns>Returns true if the user is logged in, false otherwise (= login window was cancelled).</returns>
        /// <exception cref="ArgumentNullException">If config is null.</exception>
        public bool ShowSelectAccountWindow(string windowTitle = null)
        {
            if (string.IsNullOrEmpty(windowTitle))
            {
                windowTitle = ConfigBase.Translation.StringFormat("WebPortalSelectAccountWindowTitle", _client.WebPortalConfig.ApplicationTitle);
            }

            // The title is stored before the dialog opens, so it is recorded even when the user
            // cancels.
            LastSelectAccountWindowTitle = windowTitle;
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow");
            ShutdownMode lastShutdownMode = Application.Current.ShutdownMode;
            SelectAccountWindow selectAccountWindow = null;
            try
            {
                // This keeps the application from shutting down when the dialog closes and no
                // other window exists.
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                //view model and copying user input
                SelectAccountDialogViewModel viewModel = new SelectAccountDialogViewModel(_client, _settingsViewModel);

                //create select account window
                selectAccountWindow = new SelectAccountWindow();
                // Fixed size in device-independent pixels: 995 × 673.
                selectAccountWindow.Height = 673;
                selectAccountWindow.Width = 995;
                selectAccountWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                selectAccountWindow.Title = this.FormatWindowTitle(windowTitle);
                selectAccountWindow.DataContext = viewModel;

                // The splash screen is hidden for as long as the modal dialog is open. Disposing
                // the lock brings it back.
                using (ExoSplashScreen.GetTemporaryHideSplashScreenLockOfCurrentSplashScreen())
                {
                    selectAccountWindow.ShowDialog();
                }

                // A null result means the user cancelled the dialog.
                IAccount resultAccount = viewModel.Result;
                if (resultAccount == null)
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountCancelled");
                    return false;
                }
                else if (resultAccount.IsActive && resultAccount.IsLoggedIn())
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountSucceeded");
                    return true;
                }
                else
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountFailed");
                    return false;
                }
            }
            finally
            {
                try
                {
                    // Dispose errors are swallowed so that the shutdown mode is always restored.
                    selectAccountWindow?.Dispose();
                    selectAccountWindow = null;
                }
                catch (Exception)
                {
                }

                Application.Current.ShutdownMode = lastShutdownMode;
            }
        }

        /// <summary>
        /// Shows the login window if the user is not logged in. Otherwise nothing happens.
        /// </summary>
        /// <param name="windowTitle">The optional title of the window. If null or empty, a default window title will be used:
        /// <c>Login to welnodor - (Your App's Title)</c>.</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">If the login window should always be shown, even if the user is already logged in somehow. If set, then the default behaviour depending on PortalClientAlwaysShowLoginOnStartup is overridden.</param>
        /// <param name="userId">Username or no value if empty/null.</param>
        /// <param name="identityProvider">Identity Provider or no value if empty/null.</param>
        /// <returns>Returns true if the user is logged in, false otherwise (= login window was cancelled or failed).</returns>
        /// <exception cref="ArgumentNullException">If config is null.</exception>
        public bool ShowLoginWindow(string windowTitle = null, bool? forceShowLoginWindowEvenIfLoggedIn = null, string userId = null, string identityProvider = null)
        {
            // The discard drops the information about whether the dialog was shown.
            return ShowLoginWindow(windowTitle, forceShowLoginWindowEvenIfLoggedIn, userId, identityProvider, out _);
        }

        /// <summary>
        /// Shows the login window if the user is not logged in. Otherwise nothing happens.
        /// </summary>
        /// <param name="windowTitle">The optional title of the window. If null or empty, a default window title will be used:
        /// <c>Login to welnodor - (Your App's Title)</c>.</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">If the login window should always be shown, even if the user is already logged in somehow. If set, then the default behaviour depending on PortalClientAlwaysShowLoginOnStartup is overridden.</param>
        /// <param name="userId">Username or no value if empty/null.</param>
        /// <param name="identityProvider">Identity Provider or no value if empty/null.</param>
        /// <param name="didShowLoginWindowNow">This states whether the login window had to be shown (the user wasn't logged in).</param>
        /// <returns>Returns true if the user is logged in, false otherwise (= login window was cancelled or failed).</returns>
        /// <exception cref="ArgumentNullException">If config is null.</exception>
        public bool ShowLoginWindow(string windowTitle, bool? forceShowLoginWindowEvenIfLoggedIn, string userId, string identityProvider, out bool didShowLoginWindowNow)
        {
            // The out value is set first, so every early return reports false.
            didShowLoginWindowNow = false;

            if (string.IsNullOrEmpty(identityProvider))
            {
                identityProvider = "welnodor";
            }

            if (string.IsNullOrEmpty(windowTitle))
            {
                windowTitle = ConfigBase.Translation.StringFormat("WebPortalLoginWindowTitle", _client.WebPortalConfig.ApplicationTitle);
            }

            LastLoginWindowTitle = windowTitle;

            //do not login the user if unnecessary, otherwise let the user log in
            if (this.IsUserLoggedIn() && !(forceShowLoginWindowEvenIfLoggedIn ?? ConfigBase.ApplicationSettings.PortalClientAlwaysShowLoginOnStartup))
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.NotShowingLoginWindowBecauseAlreadyLoggedIn");
                //already
                return true;
            }

            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow");

            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired");
            ShutdownMode lastShutdownMode = Application.Current.ShutdownMode;
            try
            {
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                // The flag is cleared in finally, so it stays true only while the modal dialog is
                // open.
                this.IsLoginWindowOpen = true;
                bool isLoggedIn = false;

                //view model and copying user input
                LoginViewModel loginViewModel = new LoginViewModel(_client, null, userId, identityProvider);

                //create login window
                _loginWindow = new LoginWindow();
                // NaN resets any manual position, so the window is centered on the screen.
                _loginWindow.Top = double.NaN;
                _loginWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _loginWindow.ShowInTaskbar = true;
                _loginWindow.ShowActivated = true;
                _loginWindow.Title = this.FormatWindowTitle(windowTitle);
                _loginWindow.DataContext = loginViewModel;
                // This is set before ShowDialog, so it stays true even if showing the dialog
                // throws.
                didShowLoginWindowNow = true;
                using (ExoSplashScreen.GetTemporaryHideSplashScreenLockOfCurrentSplashScreen())
                {
                    _loginWindow.ShowDialog();
                }

                IAccount resultAccount = loginViewModel.Result;
                if (resultAccount == null)
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginCancelled");
                    //cancel, cannot continue
                }
                else
                {
                    if (resultAccount.IsLoggedIn())
                    {
                        WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginUser");
                        WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginUser_" + WebPortalStatistics.HashUserIdForStatistics(resultAccount.UserId));
                        ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginSucceeded");
                        isLoggedIn = true;
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginFailed");
                    }
                }

                // The metadata is updated even for a null result. UpdateErrorReportingMetaData
                // then queries the active account itself.
                UpdateErrorReportingMetaData(resultAccount);
                return isLoggedIn;
            }
            finally
            {
                try
                {
                    // _loginWindow is shared with LogoutUserAsync. This call clears whatever
                    // window the field currently holds.
                    _loginWindow?.Dispose();
                    _loginWindow = null;
                }
                catch (Exception)
                {
                    //ignored
                }

                this.IsLoginWindowOpen = false;
                Application.Current.ShutdownMode = lastShutdownMode;
            }
        }

        /// <summary>
        /// Gets whether this instance is currently disposing or already disposed.
        /// </summary>
        public bool IsDisposedOrDisposing => this._isDisposed != null;

        /// <summary>
        /// Gets whether this instance is already disposed.
        /// </summary>
        public bool IsDisposed => this._isDisposed ?? false;

        /// <summary>
        /// Disposes the web portal client.
        /// </summary>
        public void Dispose()
        {
            // Dispose runs only once. A second call, or a call made during disposal, does nothing.
            if (this._isDisposed == null && _client != null)
            {
                this._isDisposed = false;
                ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.Disposing(BaseUrl=\"{_client?.WebPortalConfig?.WebPortalBaseUri}\")");
                _loginWindow?.Dispose();
                _client?.Dispose();
                // _client is not set to null, so the base URL can still be read for the closing
                // event.
                ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.Disposed(BaseUrl=\"{_client?.WebPortalConfig?.WebPortalBaseUri}\")");
                this._isDisposed = true;
            }
        }

        /// <summary>
        /// Handles the account logged in event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAccountLoggedIn(object sender, AccountLoggedInEventArgs e)
        {
            // The account is looked up by the id from the event, not taken from the active
            // account.
            Account account = _client.GetAccount(e.AccountId);
            UpdateErrorReportingMetaData(account);

            // Client events may be raised on worker threads. The public events and the view model
            // reload are marshalled to the UI thread. With no dispatcher, the event is dropped.
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _settingsViewModel.Load();
                    AccountLoggedIn?.Invoke(this, e);
                }));
            }
        }

        /// <summary>
        /// Handles the login failed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAccountLoginFailed(object sender, AccountLoginFailedEventArgs e)
        {
            // Maintenance mode is counted in its own statistic and leaves the metadata unchanged.
            if (e.ErrorCause == AccountLoginFailedErrorCause.MaintenanceMode)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSMaintenance");
            }
            else
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSUserLogin");
                UpdateErrorReportingMetaData(null);
            }
        }

        /// <summary>
        /// Handles the account login suggested event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The events arguments.</param>
        private void OnAccountLoginSuggested(object sender, AccountLoginSuggestedEventArgs e)
        {
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { AccountLoginSuggested?.Invoke(this, e); }));
            }
        }

        /// <summary>
        /// Handles the account logged out event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The events arguments.</param>
        private void OnAccountLoggedOut(object sender, AccountLoggedOutEventArgs e)
        {
            UpdateErrorReportingMetaData(null);

            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _settingsViewModel.Load();
                    AccountLoggedOut?.Invoke(this, e);
                }));
            }
        }

        /// <summary>
        /// Handles the account logout failed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAccountLogoutFailed(object sender, AccountLogoutFailedEventArgs e)
        {
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { AccountLogoutFailed?.Invoke(this, e); }));
            }
        }

        /// <summary>
        /// Handles the active account changed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnActiveAccountChanged(object sender, ActiveAccountChangedEventArgs e)
        {
            // The "as" cast gives null for any implementation other than Account. In that case the
            // metadata update looks up the active account instead.
            Account account = e.NewActiveAccount as Account;
            UpdateErrorReportingMetaData(account);

            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _settingsViewModel.Load();
                    ActiveAccountChanged?.Invoke(this, e);
                }));
            }
        }

        /// <summary>
        /// Handles the account added event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAccountAdded(object sender, AccountAddedEventArgs e)
        {
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _settingsViewModel.Load();
                }));
            }
        }

        /// <summary>
        /// Handles the account removed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnAccountRemoved(object sender, AccountRemovedEventArgs e)
        {
            if (Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _settingsViewModel.Load();
                }));
            }
        }

        /// <summary>
        /// Called when the client has some error. This is the final boss.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            string msg = "";
            try
            {
                // Builds msg from the event message plus the exception text. The exception text is
                // added only when it does not already contain the event message.
                if (!string.IsNullOrWhiteSpace(e.Message))
                {
                    msg = e.Message;
                }

                if (e.Exception != null)
                {
                    string ex = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e.Exception);
                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = ex;
                    }
                    else
                    {
                        // This check uses e.Message, not msg. It only runs after msg was set from
                        // a non-blank e.Message.
                        if (!ex.Contains(e.Message))
                        {
                            msg = msg + " " + ex;
                        }
                    }
                }
            }
            catch
            {
                //ignored
            }

            // Critical errors always open a blocking message box. Non-critical ones show a
            // notification only when the setting enables it.
            if (e.IsCritical)
            {
                ErrorReporting.AddSessionEvent("WebPortalClientErrorCritical:  " + msg);

                //show all as message box
                if (!string.IsNullOrWhiteSpace(ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress))
                {
                    ExoMessageBox.Show(
                        ConfigBase.Translation.StringFormat("WebPortalCritialErrorMessageWithEmail", this._client.WebPortalConfig.WebPortalBaseUri.ToString(), ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress, msg),
                        ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else
                {
                    ExoMessageBox.Show(
                        ConfigBase.Translation.StringFormat("WebPortalCritialErrorMessage", this._client.WebPortalConfig.WebPortalBaseUri.ToString(), msg),
                        ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else
            {
                ErrorReporting.AddSessionEvent("WebPortalClientError:  " + msg);
                if (ConfigBase.ApplicationSettings.PortalClientShowNotificationOnNonCriticalErrors)
                {
                    //show all as notification
                    if (!string.IsNullOrWhiteSpace(ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress))
                    {
                        ExoNotification.Show(
                            ConfigBase.Translation.StringFormat("WebPortalErrorNotificationWithEmail", this._client.WebPortalConfig.WebPortalBaseUri.ToString(), ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress, msg),
                            ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        ExoNotification.Show(
                            ConfigBase.Translation.StringFormat("WebPortalErrorNotification", _client.WebPortalConfig.WebPortalBaseUri.ToString(), msg),
                            ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild,
                            MessageBoxImage.Information);
                    }
                }
            }

            // The metadata is refreshed after every client error, using the active account looked
            // up again.
            UpdateErrorReportingMetaData(null);
        }

        /// <summary>
        /// Updates the error reporting meta data if there is a change.
        /// </summary>
        /// <remarks>
        /// This can be called from any thread.
        /// </remarks>
        private void UpdateErrorReportingMetaData(IAccount knownAccountOrNullToQueryIt = null)
        {
            // Any failure is swallowed, because this helper runs from constructors, getters and
            // event handlers and must never throw.
            try
            {
                IAccount account = knownAccountOrNullToQueryIt;
                if (account == null && _client != null)
                {
                    account = _client.GetActiveAccount();
                }

                // A null account is hashed as null. The hash helper is expected to handle that.
                string currentUserHash = WebPortalStatistics.HashUserIdForStatistics(account == null ? null : account.UserId);

                // The login status is written only when an account is known. With no account, the
                // previous status stays as it was.
                if (account != null)
                {
                    var currentLoginStatus = account.IsLoggedIn() ? "true" : "false";
                    // Writing only on change avoids redundant metadata updates.
                    if (!string.Equals(ErrorReporting.GetMetaData("WebPortalClient.LoginStatus"), currentLoginStatus))
                    {
                        ErrorReporting.AddMetaData("WebPortalClient.LoginStatus", currentLoginStatus);
                    }
                }

                //save current login user hash
                var oldUserHash = ErrorReporting.GetMetaData("WebPortalClient.LoginUserHash");
                if (!string.Equals(oldUserHash, currentUserHash))
                {
                    //save the hash persistently
                    ErrorReporting.AddMetaData("WebPortalClient.LoginUserHash", currentUserHash);

                    //save previous user hash
                    if (string.IsNullOrWhiteSpace(ErrorReporting.GetMetaData("WebPortalClient.LoginUserHashLast")) || !string.IsNullOrWhiteSpace(oldUserHash))
                    {
                        ErrorReporting.AddMetaData("WebPortalClient.LoginUserHashLast", oldUserHash);
                    }
                }
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Formats the windows title slightly better.
        /// </summary>
        private string FormatWindowTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return "";
            }

            // Only non-production environments get a prefix. Production and any other value keep
            // the title unchanged.
            switch (this.WebPortalEnvironment)
            {
                case WebPortalEnvironment.Staging:
                    return "[STG] " + title;
                case WebPortalEnvironment.Development:
                    return "[DEV] " + title;
                case WebPortalEnvironment.Local:
                    return "[LOCAL] " + title;
                default:
                    return title;
            }
        }

        /// <summary>
        /// Assert a webview2 runtime is installed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VerifyIsWebView2RuntimeInstalledOrThrow(ILogger logger)
        {
            try
            {
                string availableBrowserVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrEmpty(availableBrowserVersion))
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSWebviewRTNotFound");
                    throw new Exception("WebPortalIsWebView2RuntimeInstalledFailedDueToGetAvailableBrowserVersionString");
                }

                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.WebView2Runtime_" + availableBrowserVersion);
                logger?.Info("WebView2 runtime " + availableBrowserVersion + " detected");

                // Channel words such as "canary" and "stable" are stripped before parsing. Any
                // other suffix makes new Version throw, and that is reported as a missing runtime.
                availableBrowserVersion = availableBrowserVersion.Replace("canary", "").Replace("stable", "").Trim();
                Version runtimeVersion = new Version(availableBrowserVersion);
                Version apiVersion = typeof(CoreWebView2Environment).Assembly.GetName().Version;
                // Only the Build parts are compared. Example: runtime "120.0.2210.91" has Build
                // 2210, so it fails against an API assembly version with Build 2277.
                if (runtimeVersion.Build < apiVersion.Build)
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSWebviewRTOutOfDate");
                    throw new Exception("WebPortalIsWebView2RuntimeInstalledFailedDueToMinimumExpectedVersionCheck");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the statistics calls, is wrapped in one exception type
                // that the caller reports as a missing runtime.
                throw new WebView2RuntimeNotFoundException(ex.Message, ex);
            }
        }
    }
}
