using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Time;
using Welnodor.WebPortalClient.View;
using Welnodor.WebPortalClient.ViewModel;
using GalaSoft.MvvmLight;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DentalConfig;
using DentalConfig.Utils;
using DentalGUIHelper;
using welnodor.Maintenance;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// The service for accessing the welnodor web portal.
    /// </summary>
    public class WebPortalService : IDisposable
    {
        /// <summary>
        /// The portal instance, for internal use only.
        /// </summary>
        private readonly WebPortalClient _client;
        
        /// <summary>
        /// The account settings view model.
        /// </summary> 
        private readonly AccountSettingsViewModel _settingsViewModel;
        
        /// <summary>
        /// Lock to serialize the login processes.
        /// </summary>
        private readonly SemaphoreSlim _userLoginLock;

        /// <summary>
        /// The cancellation token to abort the waiting for <see cref="_userLoginLock"/>
        /// </summary>
        private readonly CancellationTokenSource _userLoginCts;

        /// <summary>
        /// Gets or sets the login window for avoiding multiple open login windows.
        /// </summary>
        /// <value>
        /// The login window.
        /// </value>
        private LoginWindow _loginWindow;

        /// <summary>
        /// Flag if the customer is logging in on startup. Used to decide whether the account selection window is shown on startup.
        /// </summary>
        /// <remarks>
        /// The flag is set to <see langword="false"/> after the first successful login that started the client.
        /// </remarks>
        private bool _isLoginOnStartup;

        /// <summary>
        /// Lock to continue the GetSoftwareLicenseAsync() process
        /// </summary>
        private readonly SemaphoreSlim _softwareLicenseLock;

        /// <summary>
        /// Backing field for flag if instance is disposed or disposing.
        /// </summary>
        private bool? _isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebPortalService"/> class.
        /// </summary>
        /// <param name="client">
        /// The client instance to use.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// If the given client instance is <see langword="null"/>.
        /// </exception>
        private WebPortalService(WebPortalClient client)
        {
            // The client is mandatory; every member below dereferences it without a further check.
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

            // Each subscription here must be removed again in Dispose.
            _client.LicenseCheckRequired += OnLicenseCheckRequired;
            _client.LicenseTokenUpdated += OnLicenseTokenUpdated;
            _client.ActiveLicenseKeyChanged += OnActiveLicenseKeyChanged;

            _client.SystemTimeEvaluationService.InvalidSystemTimeDetected += OnInvalidSystemTimeDetected;
            _client.SystemTimeEvaluationService.UnexpectedSystemTimeEvaluationError += OnUnexpectedSystemTimeEvaluationError;
            _settingsViewModel = new AccountSettingsViewModel(_client, _client.WebPortalConfig.AccountSettings);
            _userLoginLock = new SemaphoreSlim(1, 1);
            _userLoginCts = new CancellationTokenSource();
            // Stays true until a successful login starts the client. Only then may the account
            // selection appear on startup.
            _isLoginOnStartup = true;
            _softwareLicenseLock = new SemaphoreSlim(1, 1);

            // Runs last, because it needs the client in place.
            UpdateErrorReportingMetaData();
        }

        /// <summary>
        /// Gets the current instance of the <see cref="WebPortalService"/> class if initialized.
        /// </summary>
        public static WebPortalService Current
        {
            get;
            private set;
        }

        /// <summary>
        /// Occurs when a user has been logged in into an account via <see cref="LoginUserAsync(LoginOptions)"/>.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;

        /// <summary>
        /// Occurs when the user should create a new login session via <see cref="LoginUserAsync(LoginOptions)"/>.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<AccountLoginSuggestedEventArgs> AccountLoginSuggested;

        /// <summary>
        /// Occurs when a user of a specific account has been logged out via
        /// <see cref="LogoutUserAsync(long)"/>.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;

        /// <summary>
        /// Occurs when the logout of a user of a specific account via
        /// <see cref="LogoutUserAsync(long)"/> has failed.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<AccountLogoutFailedEventArgs> AccountLogoutFailed;

        /// <summary>
        /// Occurs when another account has been activated.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        /// <summary>
        /// Occurs when the user is not logged in and should be logged in to make an active software license key available.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<SoftwareLicenseCheckRequiredEventArgs> LicenseCheckRequired;

        /// <summary>
        /// Occurs when the some value of a software license key has been changed.
        /// </summary>
        /// <remarks>
        /// If this event is raised, it does not necessary mean that also the
        /// <see cref="ActiveLicenseKeyChanged"/> event is raised, but only if one of
        /// the software license keys of all logged in accounts.
        /// </remarks>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<SoftwareLicenseTokenUpdatedEventArgs> LicenseTokenUpdated;

        /// <summary>
        /// Occurs when the active session or active software license key of a user has been changed,
        /// caused by one of the following factors:
        /// <para>
        /// <list type="bullet">
        ///     <item>
        ///         <description>
        ///             Login of a user into an additional account via <see cref="LoginUserAsync(LoginOptions)"/>.
        ///         </description>
        ///     </item>
        ///     <item>
        ///         <description>
        ///             Logout of the active account via <see cref="LogoutUserAsync()"/>.
        ///         </description>
        ///     </item>
        ///     <item>
        ///         <description>
        ///             Activation of another account.
        ///         </description>
        ///     </item>
        /// </list>
        /// </para>
        /// </summary>
        /// <remarks>
        /// If a user has no extra session, but a software license key, so the <see cref="IAccount.SessionUuid"/> is <see langword="null"/>,
        /// then this behaviour is also defined as active session.
        /// </remarks>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<ActiveSoftwareLicenseKeyChangedEventArgs> ActiveLicenseKeyChanged;

        /// <summary>
        /// Occurs when a potentially invalid system time was detected while performing the system time evaluation.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<InvalidSystemTimeDetectedEventArgs> InvalidSystemTimeDetected;

        /// <summary>
        /// Occurs when an unexpected error occurred while performing the system time evaluation.
        /// </summary>
        /// <remarks>
        /// For clients in console mode, this event will be raised by a different thread that belongs to the system internals.
        /// For clients in non-console mode, this event will always be raised by the UI thread.
        /// </remarks>
        public event EventHandler<SystemTimeEvaluationErrorEventArgs> UnexpectedSystemTimeEvaluationError;

        /// <summary>
        /// Gets the account-based settings for the user by using the <see cref="AccountSettingsViewModel"/>.
        /// </summary>
        public AccountSettingsViewModel Settings
        {
            get
            {
                return _settingsViewModel;
            }
        }

        /// <summary>
        /// Gets the portal webservice otp store client.
        /// </summary>
        public Services.IOneTimeSecretStoreService OneTimeSecretStore
        {
            get
            {
                return _client.OneTimeSecretStore;
            }
        }

        /// <summary>
        /// Gets the cloud operations service.
        /// </summary>
        public Services.ICloudOperationsService CloudOperations
        {
            get
            {
                return _client.CloudOperations;
            }
        }

        /// <summary>
        /// Gets the trusted time service.
        /// </summary>
        public Services.ITrustedTimeService TrustedTime
        {
            get
            {
                return _client.TrustedTimeService;
            }
        }

        /// <summary>
        /// Gets the system time evaluation service.
        /// </summary>
        public ISystemTimeEvaluationService SystemTimeEvaluation
        {
            get
            {
                return _client.SystemTimeEvaluationService;
            }
        }

        /// <summary>
        /// Gets the case order validation service.
        /// </summary>
        public Services.ICaseOrderValidationService CaseOrderValidationService
        {
            get
            {
                return _client.CaseOrderValidationService;
            }
        }

        /// <summary>
        /// Gets the portal webservice environment.
        /// </summary>
        public WebPortalEnvironment WebPortalEnvironment
        {
            get
            {
                return _client.WebPortalConfig.WebPortalEnvironment;
            }
        }

        /// <summary>
        /// Gets the portal webservice endpoint.
        /// </summary>
        public Uri WebPortalBaseUri
        {
            get
            {
                return _client.WebPortalConfig.WebPortalBaseUri;
            }
        }

        /// <summary>
        /// Gets the last login window title.
        /// </summary>
        public string LastLoginWindowTitle
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the last select account window title.
        /// </summary>
        public string LastSelectAccountWindowTitle
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the last logged in user name of the active account.
        /// </summary>
        public string LastUserName
        {
            get
            {
                if (_client == null)
                {
                    return null;
                }

                try
                {
                    Account account = _client.GetActiveAccount(true);
                    if (account != null)
                    {
                        return account.UserId;
                    }

                    // Without an active account, the last entry of LastUserNames is used, that
                    // is, the account with the most recent login.
                    return LastUserNames.LastOrDefault();
                }
                catch (Exception ex)
                {
                    // Failures are reported and turned into null, so this getter never throws.
                    ErrorReporting.HandleException(ex, true);
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the last logged in user names of any account.
        /// </summary>
        public List<string> LastUserNames
        {
            get
            {
                if (_client == null)
                {
                    return new List<string>();
                }

                try
                {
                    // Sorted oldest login first. Accounts without a login time count as MinValue
                    // and come before all others.
                    return _client.GetAccountList(true)
                        .OrderBy(i => i.LastLogin ?? DateTimeOffset.MinValue)
                        .Select(i => i.UserId)
                        .ToList();
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex, true);
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// Gets the to be send and encoded Userid for statistics if the user is logged in.
        /// </summary>
        public string HashUserIdForStatisticsIfUserLoggedIn
        {
            get
            {
                Account account = _client.GetActiveAccount(true);

                // Reading this property also refreshes the error reporting metadata.
                UpdateErrorReportingMetaData(account);

                if (account != null && account.IsLoggedIn())
                {
                    return account.UserIdHash;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the client id used to identify this client on the portal webservice.
        /// </summary>
        public long ClientId
        {
            get
            {
                return _client.ClientId;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is login window open.
        /// </summary>
        /// <value>
        ///   <c>true</c> if is login window open; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoginWindowOpen { get; private set; }

        /// <summary>
        /// Creates a default configuration based on the given web portal environment and key configuration.
        /// </summary>
        /// <param name="webPortalEnvironment">
        /// The web portal environment to use.
        /// </param>
        /// <param name="keyConfiguration">
        /// The security configuration to use.
        /// </param>
        /// <returns>
        /// The default configuration for the given web portal environment and key configuration.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="webPortalEnvironment"/> or <paramref name="keyConfiguration"/> is <see langword="null"/>.
        /// </exception>
        public static WebPortalConfig CreateDefaultConfiguration(string webPortalEnvironment, WebPortalKeyConfiguration keyConfiguration)
        {
            // Null and empty are both rejected as missing. A whitespace-only value reaches
            // TryParse and fails there.
            if (string.IsNullOrEmpty(webPortalEnvironment))
            {
                throw new ArgumentNullException(nameof(webPortalEnvironment));
            }
            // Parsing ignores case, so "staging" and "Staging" select the same environment.
            if (!Enum.TryParse(webPortalEnvironment, true, out WebPortalEnvironment environment))
            {
                throw new WebPortalClientConfigurationException("Webportal environment " + webPortalEnvironment + " is invalid");
            }

            return CreateDefaultConfiguration(environment, keyConfiguration);
        }

        /// <summary>
        /// Creates a default configuration based on the given web portal environment and key configuration.
        /// </summary>
        /// <param name="webPortalEnvironment">
        /// The web portal environment to use.
        /// </param>
        /// <param name="keyConfiguration">
        /// The security configuration to use.
        /// </param>
        /// <returns>
        /// The default configuration for the given web portal environment and key configuration,
        /// or <see langword="null"/> if the client data storage could not be created.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="keyConfiguration"/> is <see langword="null"/>.
        /// </exception>
        public static WebPortalConfig CreateDefaultConfiguration(WebPortalEnvironment webPortalEnvironment, WebPortalKeyConfiguration keyConfiguration)
        {
            if (keyConfiguration == null)
            {
                throw new ArgumentNullException(nameof(keyConfiguration));
            }

            // The cast maps by numeric value, not by name. Each WebPortalEnvironment value must
            // have the matching SoftwareLicenseServerEnvironment value, or the license server
            // endpoint belongs to a different environment.
            var licenseServerEnvironment = (SoftwareLicenseServerEnvironment)webPortalEnvironment;

            AssemblyName executableAssemblyName = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName();
            Version clientAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Version applicationVersion = executableAssemblyName.Version;

            string webView2UserDataFolder = null;
            string dataStore = null;
            string clientDataStorePath = null;
            string errorDetails = null;

            try
            {
                // A configured storage path replaces the per-environment default path.
                string overwriteDefaultStoragePath = DentalConfig.ConfigBase.ApplicationSettings.PortalClientOverwriteDefaultStoragePath;
                if (!string.IsNullOrEmpty(overwriteDefaultStoragePath))
                {
                    clientDataStorePath = overwriteDefaultStoragePath;
                }
                else
                {
                    clientDataStorePath = WebPortalConfig.GetDefaultStoragePath(webPortalEnvironment);
                }

                // This is reached with an empty default path as well, although the message names
                // only the override setting.
                if (string.IsNullOrWhiteSpace(clientDataStorePath))
                {
                    throw new WebPortalClientConfigurationException("PortalClientOverwriteDefaultStoragePath is null or empty");
                }

                // errorDetails follows the step in progress, so the message below names the folder
                // that could not be created. It stays null if reading the settings fails first.
                errorDetails = clientDataStorePath;

                if (!Directory.Exists(clientDataStorePath))
                {
                    Directory.CreateDirectory(clientDataStorePath);
                }

                string clientDataStoreFileName = DentalConfig.ConfigBase.ApplicationSettings.PortalClientDatabaseName;
                // An empty setting falls back to the built-in database file name.
                if (string.IsNullOrEmpty(clientDataStoreFileName))
                {
                    clientDataStoreFileName = "webportalclient.db";
                }

                dataStore = Path.Combine(clientDataStorePath, clientDataStoreFileName);

                // Each executable gets its own WebView2 data folder inside the shared storage
                // folder.
                webView2UserDataFolder = Path.Combine(
                    clientDataStorePath, "WV2.Data." + executableAssemblyName.Name);

                errorDetails = webView2UserDataFolder;

                if (!Directory.Exists(webView2UserDataFolder))
                {
                    Directory.CreateDirectory(webView2UserDataFolder);
                }
            }
            catch (Exception ex)
            {
                ExoMessageBox.Show(ConfigBase.Translation.StringFormat(
                        "WebPortalErrorCreatingClientDataStorage", 
                        errorDetails, 
                        " Exception: " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)), 
                    ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild, 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // The null result ends in ArgumentNullException if passed on to InitializeAsync.
                return null;
            }

            // Only the credentials flow is supported by default, and the single sign-on failure
            // messages are off. Both are changed in InitializeAsync when single sign-on is
            // enforced.
            LoginFlowConfig loginFlowSettings = new LoginFlowConfig
            {
                SupportedLoginFlows = new[] { LoginFlow.Default },
                ShowMessageIfSingleSignOnFailedBecauseSessionExpired = false,
                SingleSignOnFailedBecauseSessionExpiredMessageTitle = "WebPortalSingleSignOnFailedBecauseSessionExpiredMessageTitle",
                SingleSignOnFailedBecauseSessionExpiredMessage = "WebPortalSingleSignOnFailedBecauseSessionExpiredMessage",
                ShowMessageIfSingleSignOnFailedBecauseSessionNotFound = false,
                SingleSignOnFailedBecauseSessionNotFoundMessageTitle = "WebPortalSingleSignOnFailedBecauseSessionNotFoundMessageTitle",
                SingleSignOnFailedBecauseSessionNotFoundMessage = "WebPortalSingleSignOnFailedBecauseSessionNotFoundMessage"
            };

                // EngineBuild is the third version component, e.g. 456 for 12.3.456.7. Timeouts
                // are read in seconds, e.g. 30 becomes 30 s. Passive accounts are refreshed unless
                // the setting is explicitly false. A null browser folder uses the installed
                // WebView2 runtime that InitializeAsync checks.
                return new WebPortalConfig
                {
                    WebPortalEnvironment = webPortalEnvironment,
                    // configuration defaults
                    ApplicationVersion = applicationVersion,
                    EngineBuild = applicationVersion.Build,
                    ClientId = WebPortalConfig.GetWebPortalApplicationId(webPortalEnvironment),
                    ClientVersion = clientAssemblyVersion.ToString(),
                    WebPortalBaseUri = WebPortalConfig.GetWebPortalBaseUrl(webPortalEnvironment),
                    DataStorePath = dataStore,
                    SuggestLoginAfterRefreshFails = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSuggestLoginIfRefreshTokenIsInvalid,
                    SuggestLoginAfterNumberOfDays = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSuggestLoginAfterNumberOfDays,
                    CommandQueueDisposalTimeout = DentalConfig.ConfigBase.ApplicationSettings.PortalClientCommandQueueDisposalTimeout,
                    AccessSynchronizerLegacyWaitHandleTimeout = DentalConfig.ConfigBase.ApplicationSettings.PortalClientAccessSynchronizerLegacyWaitHandleTimeout,
                    SessionTimerInitialDueTime = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSessionTimerInitialDueTime,
                    SessionTimerDefaultDueTime = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSessionTimerDefaultDueTime,
                    SessionTimerDueTimeAfterAccountLoginStateChanged = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSessionTimerDueTimeAfterAccountLoginStateChanged,
                    SessionTimerRefreshesPassiveAccounts = DentalConfig.ConfigBase.ApplicationSettings.PortalClientSessionTimerRefreshesPassiveAccounts ?? true,
                    ApplicationSettingsProviderName = ConfigBase.ApplicationSettings.GetType().Name,
                    ApplicationUserSettingsFilePath = ConfigBase.ApplicationSettings.UserSettingsFileFullName,
                    ApplicationUserSettingsDirectory = ConfigBase.ApplicationSettings.UserSettingsStorageDir,
                    AccountSettings = new AccountSettingsConfiguration(),
                    ApplyAccountSettingsBasedOnSessionType = ConfigBase.ApplicationSettings.PortalClientApplyAccountSettingsBasedOnSessionType,
                    SupportedLoginFlows = loginFlowSettings.SupportedLoginFlows,
                    ShowMessageIfSingleSignOnFailedBecauseSessionExpired = loginFlowSettings.ShowMessageIfSingleSignOnFailedBecauseSessionExpired,
                    ShowMessageIfSingleSignOnFailedBecauseSessionNotFound = loginFlowSettings.ShowMessageIfSingleSignOnFailedBecauseSessionNotFound,
                    SingleSignOnFailedBecauseSessionExpiredMessageTitle = loginFlowSettings.SingleSignOnFailedBecauseSessionExpiredMessageTitle,
                    SingleSignOnFailedBecauseSessionExpiredMessage = loginFlowSettings.SingleSignOnFailedBecauseSessionExpiredMessage,
                    SingleSignOnFailedBecauseSessionNotFoundMessageTitle = loginFlowSettings.SingleSignOnFailedBecauseSessionNotFoundMessageTitle,
                    SingleSignOnFailedBecauseSessionNotFoundMessage = loginFlowSettings.SingleSignOnFailedBecauseSessionNotFoundMessage,
                    BrowserConfig = new BrowserConfig
                    {
                        BrowserExecutableFolder = null,
                        UserDataFolder = webView2UserDataFolder,
                        IsContextMenuEnabled = DentalConfig.ConfigBase.ApplicationSettings.PortalClientWebview2ContextMenuEnabled,
                        IsDevToolsEnabled = DentalConfig.ConfigBase.ApplicationSettings.PortalClientWebview2DevToolsEnabled,
                    },
                    WebPortalApiClientConfig = new WebPortalApiClientConfig
                    {
                        ApiDiscoveryEndpoint = WebPortalConfig.GetWebPortalApiDiscoveryUrl(webPortalEnvironment),
                        RequestTimeout = TimeSpan.FromSeconds(DentalConfig.ConfigBase.ApplicationSettings.PortalClientDefaultRequestTimeout),
                        InitialOAuthRequestTimeout = TimeSpan.FromSeconds(DentalConfig.ConfigBase.ApplicationSettings.PortalClientInitialOAuthRequestTimeout),
                        MaxRetries = DentalConfig.ConfigBase.ApplicationSettings.PortalClientMaxRetryAttempts
                    },
                    LicenseServerApiClientConfig = new LicenseServerApiClientConfig
                    {
                        RequestTimeout = TimeSpan.FromSeconds(DentalConfig.ConfigBase.ApplicationSettings.PortalClientDefaultRequestTimeout),
                        MaxRetries = DentalConfig.ConfigBase.ApplicationSettings.PortalClientMaxRetryAttempts,
                        Endpoints = new LicenseServerApiEndpoints(LicenseServerApiEndpoints.GetBaseEndpoint(licenseServerEnvironment))
                    },
                    // configuration specific stuff
                    SessionKeyProvider = new KeyProvider(keyConfiguration.SessionCertificates, keyConfiguration.AppInfoMessageKeys, webPortalEnvironment),
                    LicenseKeyProvider = new KeyProvider(keyConfiguration.LicenseCertificates, keyConfiguration.AppInfoMessageKeys, webPortalEnvironment, allowEmptyCertificateStore: true),
                    WebPortalClientFlags = PriorityList.IsSensitiveDataLoggingEnabled() ? WebPortalClientFlags.LogWebPortalUrls | WebPortalClientFlags.TraceSensitiveData : WebPortalClientFlags.None,
                    IsSoftwareLicenseModuleEnabled = ConfigBase.ApplicationSettings.MaintenanceSoftLicenseAllowed,
                    LicenseServerEnvironment = licenseServerEnvironment,
                    LicenseEvaluationDueTime = DentalConfig.ConfigBase.ApplicationSettings.PortalClientLicenseEvaluationDueTime,
                    LicenseEvaluationInterval = DentalConfig.ConfigBase.ApplicationSettings.PortalClientLicenseEvaluationInterval
                };
        }

        /// <summary>
        /// Initializes the default <see cref="Current"/> using the given <paramref name="configuration"/>, and a trace logger.
        /// </summary>
        /// <param name="configuration">
        /// The configuration to use.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this order.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="configuration"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="DataStoreDecryptionFailedException">
        /// If decryption of at least one encrypted entry of the persistent database store file, and then retrying to create the client again after resetting database failed with the same exception.
        /// If you catch this exception, then no other systems should access the database, when you call this method again with right key configuration.
        /// </exception>
        /// <exception cref="WebPortalClientConfigurationException">
        /// If the database reset failed with an unexpected exception.
        /// </exception>
        /// <exception cref="WebPortalClientException">
        /// If an unexpected exception occurred during the initialization of the portal client.
        /// </exception>
        public static Task<WebPortalService> InitializeAsync(WebPortalConfig configuration, WebPortalAppInfo appInfo)
        {
            // The log level comes from the application setting; the other overload takes any
            // logger.
            Priority[] logLevel = PriorityList.ParsePriorityListFromString(ConfigBase.ApplicationSettings.PortalClientLogLevel);
            return InitializeAsync(configuration, appInfo, new TraceLogger(logLevel));
        }

        /// <summary>
        /// Initializes the default <see cref="Current"/> using the given <paramref name="configuration"/>.
        /// </summary>
        /// <param name="configuration">
        /// The configuration to use.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this order.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="configuration"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="DataStoreDecryptionFailedException">
        /// If decryption of at least one encrypted entry of the persistent database store file, and then retrying to create the client again after resetting database failed with the same exception.
        /// If you catch this exception, then no other systems should access the database, when you call this method again with right key configuration.
        /// </exception>
        /// <exception cref="WebPortalClientConfigurationException">
        /// If the database reset failed with an unexpected exception.
        /// </exception>
        /// <exception cref="WebPortalClientException">
        /// If an unexpected exception occurred during the initialization of the portal client.
        /// </exception>
        public static async Task<WebPortalService> InitializeAsync(WebPortalConfig configuration, WebPortalAppInfo appInfo, ILogger logger)
        {
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.Initialize");
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Only one instance per process. A later call returns the existing service and ignores
            // the new configuration, app info and logger completely.
            if (Current != null)
            {
                return Current;
            }

            // A null logger is replaced so that later logging calls need no null checks.
            logger = logger ?? Logger.Ignore;

            // As first step add metadata for baseurl to error reporting, even if logger is not active.
            var baseUrl = configuration?.WebPortalBaseUri.ToString();
            // The URL is recorded before any check that may abort, so even a failed start reports
            // which portal was targeted.
            ErrorReporting.AddMetaData("WebPortalClient.BaseUrl", baseUrl);
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.BaseUrl_" + baseUrl);

            // Evaluate if WebView2 runtime is installed, unless the verification should be skipped. Show a message and abort execution if not installed.
            if (!DentalConfig.ConfigBase.ApplicationSettings.PortalClientSkipWebview2RuntimeVerification)
            {
                try
                {
                    // The runtime is checked before the database is opened. A missing or outdated
                    // runtime shows a message and returns null instead of throwing.
                    VerifyIsWebView2RuntimeInstalledOrThrow(logger);
                }
                catch (Exception exception)
                {
                    ExoMessageBox.Show(ConfigBase.Translation.StringFormat(
                            "WebPortalErrorIsWebView2RuntimeInstalled", 
                            ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)), 
                        ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " + ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild, 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    
                    ErrorReporting.HandleException(exception, "WebView2RuntimeNotFoundException" + exception.Message);
                    return null;
                }
            }

            // Override EnforcedLoginFlow, if "PortalClientOverwriteEnforcedLoginFlow" is set
            if (DentalConfig.ConfigBase.ApplicationSettings.PortalClientOverwriteEnforcedLoginFlow != null)
            {
                string enforcedLoginFlowString = DentalConfig.ConfigBase.ApplicationSettings.PortalClientOverwriteEnforcedLoginFlow;
                // A value that does not parse is ignored silently, and the configured flow stays
                // in effect.
                if (Enum.TryParse(enforcedLoginFlowString, true, out LoginFlow enforcedLoginFlow))
                {
                    configuration.EnforcedLoginFlow = enforcedLoginFlow;
                }
            }

            // Enforce single sign-on settings, if enforced login flow is single sign-on
            if (configuration.EnforcedLoginFlow == LoginFlow.SingleSignOn)
            {
                // Enforced single sign-on overrides the account settings and turns both failure
                // messages on, replacing the defaults from CreateDefaultConfiguration.
                configuration.AccountSettings.ApplySingleSignOnConfiguration();
                configuration.ShowMessageIfSingleSignOnFailedBecauseSessionExpired = true;
                configuration.ShowMessageIfSingleSignOnFailedBecauseSessionNotFound = true;
            }

            try
            {
                // The configuration is validated after all overrides, so the overrides must also
                // pass validation.
                configuration.Validate();
                return await CreateWebPortalServiceAsync(configuration, logger, appInfo);
            }

            // If decryption of the data store failed, reset the database and create the client once more.
            catch (DataStoreDecryptionFailedException exception)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDecrypt");
                logger.Warn($"Decryption of one or more database entries failed. {exception}");
                ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exception, "WebPortalClient.WebPortalService.Initialize.DataStoreDecryptionFailed");
                // Tells the database layer to discard the existing store file content, so all
                // stored accounts and sessions are lost for this start.
                configuration.ResetDatabase = true;
                // Second and last attempt, on a fresh database. If this attempt fails with
                // DataStoreDecryptionFailedException again, the sibling catch below does not see
                // it, because catch clauses of one try never cover each other. The exception then
                // propagates without the "Created=false" metadata. The flag stays set on the
                // caller's configuration object.
                return await CreateWebPortalServiceAsync(configuration, logger, appInfo);
            }
            catch (Exception exception)
            {
                logger.Error($"Error occurred during initialization of web portal service. {exception}");
                ErrorReporting.AddMetaData("WebPortalClient.Created", "false");
                ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exception, "WebPortalClient.WebPortalService.Initialize");
                // Current is cleared so that a failed start leaves no half-built service behind.
                Current = null;
                throw;
            }
        }

        /// <summary>
        /// Creates a new WebPortalService including a asynchronous initialization of the database connection.
        /// <param name="configuration">
        /// The configuration to use.
        /// </param>
        /// <param name="logger">
        /// The logger to use for logging.
        /// </param>
        /// <returns>
        /// The desired <see cref="WebPortalService"/> instance.
        /// </returns>
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="configuration"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="DataStoreDecryptionFailedException">
        /// If decryption of at least one encrypted entry of the persistent database store file.
        /// </exception>
        private static async Task<WebPortalService> CreateWebPortalServiceAsync(WebPortalConfig configuration, ILogger logger, WebPortalAppInfo appInfo)
        {
            SQLiteConnection connection = null;
            SQLiteRepositoryProvider repositoryProvider = null;
            try
            {
                // create the database connection
                IDatabaseMigrator migrator = DatabaseMigratorFactory.CreateDefaultMigrator(new DatabaseMigratorConfiguration(), logger);
                // With ResetDatabase set, the store is recreated instead of decrypting the
                // existing entries.
                connection = await SQLiteDatabase.CreateAndOpenConnectionAsync(
                    configuration.DataStorePath,
                    logger,
                    migrator,
                    configuration.ResetDatabase);

                // create the repositories
                repositoryProvider = new SQLiteRepositoryProvider(connection, logger, configuration.SessionKeyProvider, configuration.LicenseTokenValidationHandler);

                // create the client with the database repositories
                var client = new WebPortalClient(configuration, logger, appInfo, repositoryProvider);

                // create the service
                Current = new WebPortalService(client);

                // Current is already assigned here, so Current is non-null while the client
                // initializes. A false result sets it back to null, and the service is then
                // returned as null without throwing.
                if (await client.InitializeAsync())
                {
                    logger.Info(
                        "Web portal service initialized successfully");
                    ErrorReporting.AddMetaData("WebPortalClient.Created", "true");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.Created");
                }
                else
                {
                    logger.Info("Web portal service initialization failed");
                    ErrorReporting.AddMetaData("WebPortalClient.Created", "false");
                    Current = null;
                }

                return Current;

            }
            catch (Exception)
            {
                // The provider is disposed before the connection it was built on. Both are null if
                // the failure happened before they were created.
                repositoryProvider?.Dispose();
                connection?.Dispose();
                Current = null;
                throw;
            }
        }

        /// <summary>
        /// Gets legal document links.
        /// </summary>
        /// <returns>The legal document links.</returns>
        public ILegalDocumentLinks GetLegalDocumentLinks()
        {
            return _client.GetLegalDocumentLinks();
        }

        public Task<IAuthenticationInfo> GetAuthenticationInfoAsync(TimeSpan? desiredValidTimeOfTheAuthenticationToken = null)
        {
            return _client.GetAuthenticationInfoAsync(desiredValidTimeOfTheAuthenticationToken);
        }

        /// <summary>
        /// Opens the account profile in Default browser. Supports only accounts with a session and a real identity.
        /// Have a look in <see cref="CanOpenAccountProfileInDefaultBrowser()"/> yourself.
        /// </summary>
        /// <param name="reason">The reason. Must exist in the portal webservice. Development team will create this, if you tell them why you want.</param>
        /// <param name="cloudOperation">Name of the cloud operation.</param>
        /// <param name="cloudOperationUuid">UUID of the cloud operation. The portal can use cloud operation statistics which gets updated nearly in real-time.</param>
        /// <param name="checkData">Simple string you can use to pass in whatever you want, e.g. list of problems during the cloud operation.</param>
        /// <param name="serviceRequestReason">Reason of the support ticket. Must exist in the portal webservice. Development team will create this, if you tell them why you want.</param>
        /// <returns>
        /// <c>true</c> if the browser could be opened successfully; <c>false</c> if failed.
        /// </returns>
        public bool OpenAccountProfileInDefaultBrowser(string reason, string cloudOperation = "", string cloudOperationUuid = "", string checkData = "", string serviceRequestReason = "")
        {
            // No active account means false, and the portal is not opened.
            var account = _client.GetActiveAccount(true);
            if (account == null)
                return false;

            return OpenAccountProfileInDefaultBrowser(account, reason, cloudOperation, cloudOperationUuid, checkData, serviceRequestReason);
        }

        /// <summary>
        /// Opens the account profile in Default browser. Supports only accounts with a session and a real identity.
        /// Have a look in <see cref="CanOpenAccountProfileInDefaultBrowser(IAccount)"/> yourself.
        /// </summary>
        /// <param name="account">The account to use</param>
        /// <param name="reason">The reason. Must exist in the portal webservice. Development team will create this, if you tell them why you want.</param>
        /// <param name="cloudOperation">Name of the cloud operation.</param>
        /// <param name="cloudOperationUuid">UUID of the cloud operation. The portal can use cloud operation statistics which gets updated nearly in real-time.</param>
        /// <param name="checkData">Simple string you can use to pass in whatever you want, e.g. list of problems during the cloud operation.</param>
        /// <param name="serviceRequestReason">Reason of the support ticket. Must exist in the portal webservice. Development team will create this, if you tell them why you want.</param>
        /// <returns>
        /// <c>true</c> if the browser could be opened successfully; <c>false</c> if failed.
        /// </returns>
        public bool OpenAccountProfileInDefaultBrowser(IAccount account, string reason, string cloudOperation = "", string cloudOperationUuid = "", string checkData = "", string serviceRequestReason = "")
        {
            // Only accounts with a session and a real identity can open the profile.
            if (!CanOpenAccountProfileInDefaultBrowser(account))
                return false;

            // An empty reason is replaced by a fixed placeholder before it is used in the URL and
            // the logs.
            if (string.IsNullOrEmpty(reason))
                reason = "Unkown";

            // eventDetails feeds only the logs and session events; the URL gets its own parameters
            // below.
            string eventDetails = "";
            if (!string.IsNullOrEmpty(cloudOperation))
                eventDetails += ", CloudOperation=" + cloudOperation;
            if (!string.IsNullOrEmpty(cloudOperationUuid))
                eventDetails += ", CloudOperationUuid=" + cloudOperationUuid;
            if (!string.IsNullOrEmpty(checkData))
                eventDetails += ", CheckData=" + checkData;
            if (!string.IsNullOrEmpty(serviceRequestReason))
                eventDetails += ", ServiceRequestReason=" + serviceRequestReason;

            string userIdHash = account.UserIdHash;

            try
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.OpenAccountProfileInDefaultBrowser (Reason={reason}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{eventDetails})");
                _client.Logger.Trace($"Open account profile in default browser (Reason={reason}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{eventDetails})");

                IWebPortalConfig config = _client.WebPortalConfig;

                // Every value is escaped. A null value here throws inside the try and the method
                // returns false.
                var queryParams = new List<string>
                {
                    $"reason={System.Uri.EscapeDataString(reason)}",
                    $"username={System.Uri.EscapeDataString(account.UserId)}",
                    $"identityProvider={System.Uri.EscapeDataString(account.IdentityProvider)}",
                    $"sessionUuid={System.Uri.EscapeDataString(account.SessionUuid)}",
                    $"vendorProductName={System.Uri.EscapeDataString(config.VendorProductName)}",
                    $"applicationVersion={System.Uri.EscapeDataString(config.ApplicationVersion.ToString())}",
                    $"engineBuild={System.Uri.EscapeDataString(config.EngineBuild.ToString())}",
                    $"cid={System.Uri.EscapeDataString(config.ApplicationCID.ToString())}",
                    $"clientVersion={System.Uri.EscapeDataString(config.ClientVersion)}",
                    $"estartguid={System.Uri.EscapeDataString(ErrorReporting.StartGuid)}",
                    $"estarttime={System.Uri.EscapeDataString(ErrorReporting.StartTime.ToUniversalTime().ToString("yyyy-MM-dd-HH:mm:ss.ffff", CultureInfo.InvariantCulture))}"
                };

                // Optional values are left out instead of being sent empty.
                if (!string.IsNullOrEmpty(config.VendorProductVersion))
                {
                    queryParams.Add($"vendorProductVersion={System.Uri.EscapeDataString(config.VendorProductVersion)}");
                }

                if (!string.IsNullOrEmpty(config.ApplicationBranch))
                {
                    queryParams.Add($"applicationBranch={System.Uri.EscapeDataString(config.ApplicationBranch)}");
                }

                if (!string.IsNullOrEmpty(cloudOperation))
                {
                    queryParams.Add($"cloudOperation={System.Uri.EscapeDataString(cloudOperation)}");
                }

                if (!string.IsNullOrEmpty(cloudOperationUuid))
                {
                    queryParams.Add($"cloudOperationUuid={System.Uri.EscapeDataString(cloudOperationUuid)}");
                }

                if (!string.IsNullOrEmpty(checkData))
                {
                    queryParams.Add($"checkData={System.Uri.EscapeDataString(checkData)}");
                }

                if (!string.IsNullOrEmpty(serviceRequestReason))
                {
                    queryParams.Add($"serviceRequestReason={System.Uri.EscapeDataString(serviceRequestReason)}");
                }

                // The query is appended to the portal base URI, so a base URI that already has a
                // query would end up with two '?'.
                var url = $"{WebPortalBaseUri.ToString()}?{String.Join("&", queryParams)}";

                // UseShellExecute must be true, otherwise Process.Start on .NET cannot open a URL
                // in the default browser.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true
                });

                return true;
            }
            catch (Exception ex)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.OpenAccountProfileInDefaultBrowser Failed");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSOpenProfileInBrowser");
                _client.Logger.Warn($"Open account profile in default browser failed (Reason={reason}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}{eventDetails}). {ex}");
                // Every failure, including one from escaping or the browser start, is logged and
                // reported as false.
                return false;
            }
        }

        /// <summary>
        /// Get flag if the user can open the account profile of the web portal in default browser.
        /// </summary>
        /// <returns><c>true</c> if the user can open the account profile of the web portal in default browser; <c>false</c> if not.</returns>
        public bool CanOpenAccountProfileInDefaultBrowser()
        {
            var account = _client.GetActiveAccount(true);
            if (account == null)
                return false;

            return CanOpenAccountProfileInDefaultBrowser(account);
        }

        /// <summary>
        /// Get flag if the user can open the account profile of the web portal in default browser.
        /// </summary>
        /// <param name="account">The account to use</param>
        /// <returns><c>true</c> if the user can open the account profile of the web portal in default browser; <c>false</c> if not.</returns>
        public bool CanOpenAccountProfileInDefaultBrowser(IAccount account)
        {
            // A null account returns false instead of throwing.
            if (account == null || !account.HasSession || !account.HasRealIdentity)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the active account.
        /// </summary>
        /// <returns>
        /// The active account, or <see langword="null"/> if <see cref="IsUserLoggedIn"/> is <see langword="false"/>
        /// and the only existing account has <see cref="IAccount.HasSession"/> to <see langword="false"/> or no account exists at all.
        /// </returns>
        public IAccount GetActiveAccount()
        {
            return _client.GetActiveAccount(true);
        }

        /// <summary>
        /// Gets the account with the given user ID and identity provider.
        /// </summary>
        /// <param name="userId">
        /// The user ID to search the account for.
        /// </param>
        /// <param name="identityProvider">
        /// The identity provider to search the account for.
        /// </param>
        /// <returns>
        /// The desired account, or <see langword="null"/> if no such account was found.
        /// </returns>
        public IAccount GetAccount(string userId, string identityProvider)
        {
            return _client.GetAccount(userId, identityProvider, true);
        }

        /// <summary>
        /// Gets the account with the given ID.
        /// </summary>
        /// <param name="accountId">
        /// The account ID to search the account for.
        /// </param>
        /// <returns>
        /// The desired account, or <see langword="null"/> if no such account was found.
        /// </returns>
        public IAccount GetAccount(long accountId)
        {
            return _client.GetAccount(accountId, true);
        }

        /// <summary>
        /// Gets the active software license key for the active account.
        /// </summary>
        /// <returns>
        /// The active software license key for the active account, or
        /// <see langword="null"/> if the software license module is not
        /// enabled or no active software license key is available for the active account at the moment.
        /// </returns>
        public string GetActiveLicenseKeyForActiveAccount()
        {
            IAccount account = GetActiveAccount();
            if (account != null)
            {
                return GetActiveLicenseKey(account.Id);
            }

            return null;
        }

        /// <summary>
        /// Gets the active software license key for the given account.
        /// </summary>
        /// <param name="accountId">
        /// The account to search the active software license key for.
        /// </param>
        /// <returns>
        /// The desired active software license key, or
        /// <see langword="null"/> if the software license module is not
        /// enabled or no active software license key is available for the given account at the moment.
        /// </returns>
        public string GetActiveLicenseKey(long accountId)
        {
            // A disabled module returns null here, while GetSoftwareLicenseAsync throws in the
            // same case.
            if (!_client.WebPortalConfig.IsSoftwareLicenseModuleEnabled)
            {
                return null;
            }

            return _client.LicenseService.GetActiveLicenseKey(accountId)?.Key;
        }

        /// <summary>
        /// Gets flag that indicates if the user is logged in into the active account.
        /// </summary>
        /// <remarks>
        /// Note that this flag might no longer be valid if child object, such as accounts retrieved by <see cref="GetActiveAccount"/>
        /// are used/interacted with or the active account changes.
        /// </remarks>
        /// <returns>
        /// <see langword="true"/> if a user has logged in,
        /// or <see langword="false"/> if the user has either never logged or has logged out.
        /// </returns>
        public bool IsUserLoggedIn()
        {
            var account = _client.GetActiveAccount(true);

            // Checking the login state also refreshes the error reporting metadata.
            UpdateErrorReportingMetaData(account);

            return account != null && account.IsLoggedIn();
        }

        /// <summary>
        /// Logouts from the current active account via <see cref="LogoutUserAsync(long)"/>.
        /// </summary>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public async Task<bool> LogoutUserAsync()
        {
            IAccount activeAccount = GetActiveAccount();
            if (activeAccount == null)
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync NoActiveUser");

                return false;
            }

            return await LogoutUserAsync(activeAccount.Id);
        }

        /// <summary>
        /// Logouts from the specified account.
        /// </summary>
        /// <param name="accountId">
        /// The ID of the account to logout from.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public async Task<bool> LogoutUserAsync(long accountId)
        {
            return await LogoutUserInternalAsync(accountId);
        }

        private async Task<bool> LogoutUserInternalAsync(long accountId)
        {
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync");

            IAccount account = GetAccount(accountId);
            // The client is asked to log out only if the account exists and is logged in.
            if (!(account?.IsLoggedIn() ?? false))
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync UserNotLoggedIn");

                return false;
            }

            Account loggedOutAccount = await _client.LogoutAccountAsync(accountId);
            // Success requires a returned account that is no longer logged in.
            if (loggedOutAccount != null && !loggedOutAccount.IsLoggedIn())
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LogoutUser");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LogoutUser_" + loggedOutAccount.UserIdHash);

                UpdateErrorReportingMetaData(loggedOutAccount);

                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync LogoutSucceeded");

                return true;
            }

            // The metadata is refreshed on failure too; a null result makes it query the active
            // account.
            UpdateErrorReportingMetaData(loggedOutAccount);

            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LogoutUserAsync LogoutFailed");

            return false;
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window.
        /// </summary>
        /// <param name="userId">The userId for the login process</param>
        /// <param name="identityProvider">The identityProvider for the login process</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">Sets flag to show the login window even if the user is already logged in.</param>
        /// <param name="EnforceValidRefreshTokenForCloudConnectionMode">Sets flag to enforce valid refresh token for cloud connection mode.</param>
        /// <param name="preferLoginWithLastLoggedOutActiveAccount">Sets flag to prefer login with last logged out active account.</param>
        /// <param name="loginWindowTitle">The window title for the login process. If <c>null</c>, the default window title will be used.</param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public Task<bool> LoginUserAsync(
            string userId = null,
            string identityProvider = null,
            bool? forceShowLoginWindowEvenIfLoggedIn = null,
            bool? EnforceValidRefreshTokenForCloudConnectionMode = null,
            bool preferLoginWithLastLoggedOutActiveAccount = false,
            string loginWindowTitle = null)
        {
            // Uses the service-owned token, so Dispose cancels this call while it waits for
            // another login.
            return LoginUserAsync(_userLoginCts.Token, userId, identityProvider, forceShowLoginWindowEvenIfLoggedIn, EnforceValidRefreshTokenForCloudConnectionMode, preferLoginWithLastLoggedOutActiveAccount, loginWindowTitle);
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window.
        /// </summary>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel waiting for usage of the login window.
        /// </param>
        /// <param name="userId">The userId for the login process</param>
        /// <param name="identityProvider">The identityProvider for the login process</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">Sets flag to show the login window even if the user is already logged in.</param>
        /// <param name="EnforceValidRefreshTokenForCloudConnectionMode">Sets flag to enforce valid refresh token for cloud connection mode.</param>
        /// <param name="preferLoginWithLastLoggedOutActiveAccount">Sets flag to prefer login with last logged out active account.</param>
        /// <param name="loginWindowTitle">The window title for the login process. If <c>null</c>, the default window title will be used.</param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public Task<bool> LoginUserAsync(
            CancellationToken cancellationToken,
            string userId = null,
            string identityProvider = null,
            bool? forceShowLoginWindowEvenIfLoggedIn = null,
            bool? EnforceValidRefreshTokenForCloudConnectionMode = null,
            bool preferLoginWithLastLoggedOutActiveAccount = false,
            string loginWindowTitle = null)
        {
            return LoginUserAsync(
                LoginOptions.Default(options =>
                {
                    options.UserId = userId;
                    options.IdentityProvider = identityProvider;
                    options.ForceShowLoginWindowEvenIfLoggedIn = forceShowLoginWindowEvenIfLoggedIn;
                    options.PreferLoginWithLastLoggedOutActiveAccount = preferLoginWithLastLoggedOutActiveAccount;
                    options.LoginWindowTitle = loginWindowTitle;
                    options.EnforceValidRefreshTokenForCloudConnectionMode = EnforceValidRefreshTokenForCloudConnectionMode;
                }),
                cancellationToken);
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window.
        /// </summary>
        /// <param name="loginOptions">The login options</param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public Task<bool> LoginUserAsync(LoginOptions loginOptions)
        {
            // CancellationToken.None means this call waits for the login lock until the running
            // login ends, even during Dispose.
            return LoginUserAsync(loginOptions, CancellationToken.None);
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window.
        /// </summary>
        /// <param name="loginOptions">The login options</param>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel waiting for usage of the login window.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        public async Task<bool> LoginUserAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            return await LoginUserInternalAsync(loginOptions, cancellationToken);
        }

        private async Task<bool> LoginUserInternalAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            if (loginOptions == null)
            {
                throw new ArgumentNullException(nameof(loginOptions));
            }

            if (ConfigBase.HasHardShutdownStarted)
            {
                return false;
            }

            bool lockTaken = false;
            try
            {
                // With SkipLock the caller is responsible for serialization; no wait and no
                // release take place.
                if (!loginOptions.SkipLock)
                {
                    try
                    {
                        // Cancellation or a disposed semaphore ends the attempt with false instead
                        // of an exception.
                        await _userLoginLock.WaitAsync(cancellationToken);
                        lockTaken = true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // Captured before the new login runs. A credentials login made while a single
                // sign-on session is active keeps the single sign-on account settings instead of
                // resetting them.
                bool didActiveAccountHaveSingleSignOnSession = false;
                if (_client.WebPortalConfig.ApplyAccountSettingsBasedOnSessionType)
                {
                    Account activeAccount = _client.GetActiveAccount(true);
                    if (activeAccount != null && activeAccount.IsLoggedIn())
                    {
                        if (activeAccount.HasSingleSignOnSession)
                        {
                            didActiveAccountHaveSingleSignOnSession = true;
                        }
                    }
                }

                // A configured EnforcedLoginFlow overrides the flow requested in the options. The
                // default configuration supports only the credentials flow, so any other flow
                // throws here unless the configuration adds it. The lock is still released in
                // finally.
                var loginFlow = _client.WebPortalConfig.EnforcedLoginFlow ?? loginOptions.LoginFlow;
                if (!_client.WebPortalConfig.SupportedLoginFlows.Contains(loginFlow))
                {
                    throw new LoginFlowNotSupportedException($"The login flow {loginFlow} isn't supported");
                }

                // Every flow other than credentials is treated as single sign-on below.
                if (loginFlow == LoginFlow.Default)
                {
                    if (didActiveAccountHaveSingleSignOnSession)
                    {
                        _client.WebPortalConfig.AccountSettings.ApplySingleSignOnConfiguration();
                    }
                    else
                    {
                        _client.WebPortalConfig.AccountSettings.ApplyDefaultConfiguration();
                    }

                    return await LoginUserWithDefaultLoginAsync(loginOptions, cancellationToken);
                }
                else
                {
                    _client.WebPortalConfig.AccountSettings.ApplySingleSignOnConfiguration();

                    return await LoginUserWithSingleSignOnAsync(loginOptions, cancellationToken);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    try
                    {
                        _userLoginLock.Release();
                    }
                    catch (Exception)
                    {
                        // Errors on release are ignored.
                    }
                }
            }
        }

        /// <summary>
        /// Shows the modal select account dialog.
        /// </summary>
        /// <param name="windowTitle">The window title. If <c>null</c>, the default window title will be used.</param>
        /// <returns><c>true</c> if an active account is logged in; <c>false</c> otherwise.</returns>
        internal bool ShowSelectAccountWindow(string windowTitle = null)
        {
            if (string.IsNullOrEmpty(windowTitle))
            {
                // The default title is built from the application title.
                windowTitle = DentalConfig.ConfigBase.Translation.StringFormat("WebPortalSelectAccountWindowTitle", 
                    _client.WebPortalConfig.ApplicationTitle);
            }

            LastSelectAccountWindowTitle = windowTitle;

            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow");

            var currentShutdownMode = Application.Current.ShutdownMode;
            SelectAccountWindow window = null;

            try
            {
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    // With no window open, WPF's default OnLastWindowClose mode would shut the
                    // application down as soon as this dialog closes. The previous mode is
                    // restored in finally.
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                var dialogViewModel = new SelectAccountDialogViewModel(_client, _settingsViewModel);
                window = new SelectAccountWindow
                {
                    Height = 673,
                    Width = 995,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Title = FormatWindowTitle(windowTitle),
                    DataContext = dialogViewModel
                };
                // The splash screen stays hidden only while the dialog is open.
                using (ExoSplashScreen.GetTemporaryHideSplashScreenLockOfCurrentSplashScreen())
                {
                    window.ShowDialog();
                }

                // A null result means the dialog was cancelled.
                IAccount result = dialogViewModel.Result;
                if (result == null)
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountCancelled");

                    return false;
                }

                if (result.IsActive && result.IsLoggedIn())
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountSucceeded");

                    return true;
                }

                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowSelectAccountWindow SelectAccountFailed");

                return false;
            }
            finally
            {
                try
                {
                    window?.Dispose();
                    window = null;
                }
                catch (Exception)
                {
                }

                // The shutdown mode is restored even if showing the dialog threw.
                Application.Current.ShutdownMode = currentShutdownMode;
            }
        }

        /// <summary>
        /// Shows the modal login window.
        /// </summary>
        /// <param name="windowTitle">The window title. If <c>null</c>, the default window title will be used.</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">Sets flag to show the login window even if the user is already logged in.</param>
        /// <param name="userId">The userId for the login process</param>
        /// <param name="identityProvider">The identityProvider for the login process</param>
        /// <returns><c>true</c> if the logged in successfully; <c>false</c> otherwise.</returns>
        private bool ShowLoginWindow(
            string windowTitle = null, 
            bool? forceShowLoginWindowEvenIfLoggedIn = null, 
            string userId = null, 
            string identityProvider = null)
        {
            return ShowLoginWindow(windowTitle, forceShowLoginWindowEvenIfLoggedIn, userId, identityProvider, out _);
        }

        /// <summary>
        /// Shows the modal login window.
        /// </summary>
        /// <param name="windowTitle">The window title. If <c>null</c>, the default window title will be used.</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">Sets flag to show the login window even if the user is already logged in.</param>
        /// <param name="userId">The userId for the login process</param>
        /// <param name="identityProvider">The identityProvider for the login process</param>
        /// <param name="didShowLoginWindowNow">Sets flag if the login window was shown.</param>
        /// <returns><c>true</c> if the logged in successfully; <c>false</c> otherwise.</returns>
        private bool ShowLoginWindow(string windowTitle, bool? forceShowLoginWindowEvenIfLoggedIn, string userId, string identityProvider, out bool didShowLoginWindowNow)
        {
            didShowLoginWindowNow = false;

            if (ConfigBase.HasHardShutdownStarted)
            {
                return false;
            }

            // The dialog must run on the UI thread. Without a WPF application the check is
            // skipped.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                throw new InvalidOperationException($"{nameof(ShowLoginWindow)} must not be called on a non-UI thread");
            }

            // An empty identity provider falls back to the built-in default provider name.
            if (string.IsNullOrEmpty(identityProvider))
            {
                identityProvider = "welnodor";
            }

            if (string.IsNullOrEmpty(windowTitle))
            {
                windowTitle = DentalConfig.ConfigBase.Translation.StringFormat( "WebPortalLoginWindowTitle", 
                    _client.WebPortalConfig.ApplicationTitle);
            }

            LastLoginWindowTitle = windowTitle;

            // If the user is already logged in, no window is shown unless forced. A null force
            // flag uses the always-show-on-startup setting.
            if (IsUserLoggedIn() && !forceShowLoginWindowEvenIfLoggedIn.GetValueOrDefault(ConfigBase.ApplicationSettings.PortalClientAlwaysShowLoginOnStartup))
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.NotShowingLoginWindowBecauseAlreadyLoggedIn");

                return true;
            }


            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow");
            ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired");

            var currentShutdownMode = Application.Current.ShutdownMode;

            try
            {
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                IsLoginWindowOpen = true;


                bool isLoggedIn = false;
                LoginViewModel dialogViewModel = new LoginViewModel(_client, null, userId, identityProvider);
                _loginWindow = new LoginWindow();

                // NaN leaves the vertical position to WPF.
                _loginWindow.Top = double.NaN;
                // Owner is set only when the main window is loaded. WPF throws when Owner is a
                // window that has not been shown yet. Without an owner the dialog is not tied to
                // the main window.
                _loginWindow.Owner = Application.Current?.MainWindow?.IsLoaded == true ? Application.Current.MainWindow : null;
                _loginWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                _loginWindow.ShowInTaskbar = true;
                _loginWindow.ShowActivated = true;
                _loginWindow.Title = FormatWindowTitle(windowTitle);
                _loginWindow.DataContext = dialogViewModel;
                // Set before ShowDialog, so callers know a window was shown even if the dialog
                // throws.
                didShowLoginWindowNow = true;

                using (ExoSplashScreen.GetTemporaryHideSplashScreenLockOfCurrentSplashScreen())
                {
                    _loginWindow.ShowDialog();
                }

                // A result that is not logged in counts as a failed login; null means cancelled.
                IAccount result = dialogViewModel.Result;
                if (result == null)
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginCancelled");
                }
                else if (result.IsLoggedIn())
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginUser");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginUser_" + result.UserIdHash);
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginSucceeded");

                    isLoggedIn = true;
                }
                else
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.ShowLoginWindow.UserLoginRequired LoginFailed");
                }

                UpdateErrorReportingMetaData(result);
                return isLoggedIn;

            }
            finally
            {
                try
                {
                    // The field is cleared so that Dispose finds no window left to dispose.
                    _loginWindow?.Dispose();
                    _loginWindow = null;
                }
                catch (Exception)
                {
                }

                IsLoginWindowOpen = false;

                Application.Current.ShutdownMode = currentShutdownMode;
            }
        }

        /// <summary>
        /// Requests a software license by using the given context.
        /// </summary>
        /// <param name="context">
        /// The context to use.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel waiting for the request.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this order and whose result indicates
        /// the result of the request.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="context"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="OperationCanceledException">
        /// If cancellation was signaled during the request.
        /// </exception>
        public Task<SoftwareLicenseResult> GetSoftwareLicenseAsync(SoftwareLicenseContext context, CancellationToken cancellationToken)
        {
            return GetSoftwareLicenseAsync(context, new SoftwareLicenseOptions(), cancellationToken);
        }

        /// <summary>
        /// Requests a software license by using the given context.
        /// </summary>
        /// <param name="context">
        /// The context to use.
        /// </param>
        /// <param name="options">
        /// The options to use.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel waiting for the request.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this order and whose result indicates
        /// the result of the request.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="context"/> or <paramref name="options"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// If the software license module is not enabled.
        /// </exception>
        /// <exception cref="OperationCanceledException">
        /// If cancellation was signaled during the request.
        /// </exception>
        public async Task<SoftwareLicenseResult> GetSoftwareLicenseAsync(SoftwareLicenseContext context, SoftwareLicenseOptions options, CancellationToken cancellationToken)
        {
            // The module check comes before the argument checks. With the module disabled,
            // InvalidOperationException is thrown even for a null context or null options.
            if (!_client.WebPortalConfig.IsSoftwareLicenseModuleEnabled)
            {
                throw new InvalidOperationException("The operation is not available, because the software license module is not enabled.");
            }
            else if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            else if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // fill in default values
            if (!context.ClientId.HasValue)
            {
                // The defaults are written into the caller's context object, so the caller sees
                // them after the call. Values the caller already set are never overwritten.
                context.ClientId = _client.ClientId;
            }

            if (string.IsNullOrEmpty(context.ApplicationName))
            {
                context.ApplicationName = _client.WebPortalConfig.ApplicationName;
            }

            if (context.ApplicationVersion == null)
            {
                context.ApplicationVersion = _client.WebPortalConfig.ApplicationVersion;
            }

            if (!context.ApplicationCID.HasValue)
            {
                context.ApplicationCID = _client.WebPortalConfig.ApplicationCID;
            }

            if (string.IsNullOrEmpty(context.VendorProductName))
            {
                context.VendorProductName = _client.WebPortalConfig.VendorProductName;
            }

            if (!context.EngineBuild.HasValue)
            {
                context.EngineBuild = _client.WebPortalConfig.EngineBuild;
            }

            try
            {
                // A cancellation or a disposed semaphore while waiting is returned in the result's
                // Exception; it is never thrown. The license request is then never made.
                await _softwareLicenseLock.WaitAsync(cancellationToken);
            }
            catch (Exception exceptionDuringWaiting)
            {
                return new SoftwareLicenseResult
                {
                    Exception = exceptionDuringWaiting,
                    ErrorReportingAdditionalMessage = "WebPortalClient.WebPortalService.GetSoftwareLicenseAsync"
                };
            }
            try
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.GetSoftwareLicenseAsync");

                // The lock allows only one license request at a time; later callers wait here.
                var result = await _client.LicenseService.RequestSoftwareLicenseAsync(context, options, cancellationToken);

                if (result.IsSuccess())
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.GetSoftwareLicenseAsync Succeeded");
                }
                else
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.GetSoftwareLicenseAsync Failed");
                }

                return result;
            }
            finally
            {
                try
                {
                    // The lock is released even if the request throws, so later requests are not
                    // blocked.
                    _softwareLicenseLock.Release();
                }
                catch (Exception)
                {
                    // Errors on release are ignored.
                }
            }
        }

        /// <summary>
        /// Gets flag if instance is disposed or disposing.
        /// </summary>
        public bool IsDisposedOrDisposing 
        { 
            get
            {
                return _isDisposed != null;
            }
        }


        /// <summary>
        /// Gets flag if instance is fully disposed.
        /// </summary>
        public bool IsDisposed 
        {
            get
            {
                return _isDisposed == true;
            }
        }

        /// <summary>
        /// Disposes this instance and all child tasks.
        /// </summary>
        public void Dispose()
        {
            // _isDisposed is null before disposal, false while disposing and true when done.
            // IsDisposedOrDisposing is therefore true from the first step. A second call, or a
            // call during disposal, does nothing.
            if (_isDisposed == null && _client != null)
            {
                _isDisposed = false;

                // The base URL is logged before and after disposal so reports show which client
                // was disposed.
                ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.Disposing(BaseUrl=\"{_client?.WebPortalConfig?.WebPortalBaseUri}\")");

                if (_client != null)
                {
                    // The handlers are removed before the client is disposed, so no client event
                    // reaches this service during or after disposal. This list must mirror the
                    // subscriptions in the constructor.
                    _client.ClientError -= OnClientError;
                    _client.AccountLoggedIn -= OnAccountLoggedIn;
                    _client.AccountLoginSuggested -= OnAccountLoginSuggested;
                    _client.AccountLoginFailed -= OnAccountLoginFailed;
                    _client.AccountLoggedOut -= OnAccountLoggedOut;
                    _client.AccountLogoutFailed -= OnAccountLogoutFailed;
                    _client.ActiveAccountChanged -= OnActiveAccountChanged;
                    _client.AccountAdded -= OnAccountAdded;
                    _client.AccountRemoved -= OnAccountRemoved;
                    _client.LicenseCheckRequired -= OnLicenseCheckRequired;
                    _client.LicenseTokenUpdated -= OnLicenseTokenUpdated;
                    _client.ActiveLicenseKeyChanged -= OnActiveLicenseKeyChanged;
                    _client.SystemTimeEvaluationService.InvalidSystemTimeDetected -= OnInvalidSystemTimeDetected;
                    _client.SystemTimeEvaluationService.UnexpectedSystemTimeEvaluationError -= OnUnexpectedSystemTimeEvaluationError;
                }

                // An open login window is disposed before the client it uses.
                _loginWindow?.Dispose();
                _client?.Dispose();
                // Cancelling this token ends pending lock waits of the LoginUserAsync overloads
                // that use it; those calls then return false. Overloads given another token are
                // not affected.
                _userLoginCts?.Cancel();
                _softwareLicenseLock?.Dispose();

                ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.Disposed(BaseUrl=\"{_client?.WebPortalConfig?.WebPortalBaseUri}\")");

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Logins with single sign-on. Shows an information message if single sign-on failed because the
        /// existing session was not found or has expired and the configuration asks for it.
        /// </summary>
        /// <param name="loginOptions">
        /// The login options to use.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel the login.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        private async Task<bool> LoginUserWithSingleSignOnAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            bool isLoggedIn = false;
            try
            {
                // Single sign-on is attempted only with a valid system time. The user may retry or
                // cancel in a dialog, and a cancel returns false.
                if (!await EnsureSystemTimeIsValidAsync())
                {
                    ErrorReporting.AddSessionEvent("WebPortalClient.WebPortalService.LoginUserWithSingleSignOnAsync FailedWithInvalidSystemTime");

                    return false;
                }

                SingleSignOnResult result = await _client.SingleSignOnService.SingleSignOnAsync(loginOptions);

                if (result.IsSuccess())
                {
                    isLoggedIn = true;
                }
                else
                {
                    if (result.IsCancelled)
                    {
                        // A cancelled single sign-on ends with the result's exception, not with
                        // false. The finally block still runs, but it starts nothing because
                        // isLoggedIn is false.
                        throw result.Exception;
                    }

                    string webPortalEnvironmentIdentifier = GetWebPortalEnvironmentIdentifier(this.WebPortalEnvironment);
                    string vendorProductNameAndVersionAndEngineBuild = DentalConfig.ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
                    string applicationName = _client.WebPortalConfig.ApplicationName;
                    // GetEntryAssembly is null when the process was not started from a managed
                    // executable; the calling assembly is then used for the name in the QR code.
                    Assembly executableAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
                    string executableShort = executableAssembly.GetName().Name + " " + executableAssembly.GetName().Version?.ToString();


                    // At most one message is shown, and "session not found" wins over "session
                    // expired". Both flags default to false and are set to true only when single
                    // sign-on is the enforced flow in InitializeAsync.
                    if (_client.WebPortalConfig.ShowMessageIfSingleSignOnFailedBecauseSessionNotFound
                        && result.ExistingSessionNotFound)
                    {
                        string messageKeyword = _client.WebPortalConfig.SingleSignOnFailedBecauseSessionNotFoundMessage;
                        string titleKeyword = _client.WebPortalConfig.SingleSignOnFailedBecauseSessionNotFoundMessageTitle;

                        string title = ConfigBase.Translation.StringFormat(titleKeyword,
                            vendorProductNameAndVersionAndEngineBuild,
                            applicationName,
                            webPortalEnvironmentIdentifier);

                        ExoMessageBoxSetting customSettings = new ExoMessageBoxSetting()
                        {
                            QRCodeContent = BuildSingleSignOnFailureQRCodeContent(SingleSignOnFailureReason.SessionNotFound, loginOptions, executableShort)
                        }; 

                        ExoMessageBox.Show(
                            null,
                            ConfigBase.Translation[messageKeyword],
                            ExoMessageBoxWindow.MessageBoxImageToIconKeyword(MessageBoxImage.Information),
                             title,
                            MessageBoxButton.OK,
                            MessageBoxResult.OK,
                            MessageBoxOptions.None,
                            customSettings);
                    }
                    else if (_client.WebPortalConfig.ShowMessageIfSingleSignOnFailedBecauseSessionExpired
                        && result.ExistingSessionAlreadyExpired)
                    {
                        string messageKeyword = _client.WebPortalConfig.SingleSignOnFailedBecauseSessionExpiredMessage;
                        string titleKeyword = _client.WebPortalConfig.SingleSignOnFailedBecauseSessionExpiredMessageTitle;

                        string title = ConfigBase.Translation.StringFormat(titleKeyword,
                            vendorProductNameAndVersionAndEngineBuild,
                            applicationName,
                            webPortalEnvironmentIdentifier);

                        ExoMessageBoxSetting customSettings = new ExoMessageBoxSetting()
                        {
                            QRCodeContent = BuildSingleSignOnFailureQRCodeContent(SingleSignOnFailureReason.SessionExpired, loginOptions, executableShort)
                        };

                        ExoMessageBox.Show(
                            null,
                            ConfigBase.Translation[messageKeyword],
                            ExoMessageBoxWindow.MessageBoxImageToIconKeyword(MessageBoxImage.Information),
                            title,
                            MessageBoxButton.OK,
                            MessageBoxResult.OK,
                            MessageBoxOptions.None,
                            customSettings);
                    }
                }

                return isLoggedIn;
            }
            finally
            {
                // The client is started after the first successful login only. Later logins find
                // it already started.
                if (isLoggedIn && !_client.IsStarted)
                {
                    _isLoginOnStartup = false;
                    await _client.StartAsync();
                }
            }
        }

        /// <summary>
        /// Create QR code content URL for single sign-on failure.
        /// </summary>
        /// <param name="reason">The reason of the single sign-on failure.</param>
        /// <param name="loginOptions">The single sign-on login options that were used.</param>
        /// <param name="executableShort">The name and version of the executable.</param>
        /// <returns>The QR code content.</returns>
        private string BuildSingleSignOnFailureQRCodeContent(SingleSignOnFailureReason reason, ISingleSignOnLoginOptions loginOptions, string executableShort)
        {
            // The content is limited to the configured maximum number of letters.
            return new SingleSignOnFailureQRCodeBuilder(reason)
                .WithSessionId(loginOptions.SessionId)
                .WithSessionManagerUrl(loginOptions.SessionManagerUrl)
                .WithRegion(loginOptions.Region)
                .WithEnvironment(_client.WebPortalConfig.WebPortalEnvironment)
                .WithBaseUrl(_client.WebPortalConfig.WebPortalBaseUri)
                .WithExecutableShort(executableShort)
                .WithVendorProductName(_client.WebPortalConfig.VendorProductName)
                .WithBranchName(_client.WebPortalConfig.ApplicationBranch)
                .WithMaxLetters(ConfigBase.ApplicationSettings.ExoNotificationQRCodeMaxLetters)
                .Build();
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window or the account selection window.
        /// </summary>
        /// <param name="loginOptions">User options to use</param>
        /// <param name="cancellationToken">
        /// The cancellation token to cancel waiting for usage of the login window.
        /// </param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        private async Task<bool> LoginUserWithDefaultLoginAsync(LoginOptions loginOptions, CancellationToken cancellationToken)
        {
            bool isLoggedIn = false;
            try
            {
                // The account selection replaces the login window only when no user is requested,
                // showing the login window is not forced, and the account settings allow the
                // selection.
                if (string.IsNullOrEmpty(loginOptions.UserId) && !loginOptions.ForceShowLoginWindowEvenIfLoggedIn.GetValueOrDefault(false)
                    && _client.WebPortalConfig.AccountSettings.CanOpenAccountSelectionWindow)
                {
                    var accounts = _client.GetAccountList(true);
                    var containsActiveAccount = accounts.Any(i => i.IsActive);
                    var containsLoggedInAccount = accounts.Any(i => i.IsLoggedIn());
                    if (
                        // If the user already has more than one account and the user wants this, the account selection window will be shown on startup.
                        (accounts.Count > 1 && ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup && _isLoginOnStartup)
                        // If no account is active but one is logged in, the user chooses the account.
                        || (accounts.Count >= 1 && !containsActiveAccount && containsLoggedInAccount))
                    {
                        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                        {
                            // InvokeAsync yields the Task<bool> of the recursive call run on the
                            // UI thread. The first await only waits until the dispatcher has
                            // started it, and the second await waits for its result. The UI-thread
                            // call takes the normal path, because CheckAccess is then true.
                            var task = await Application.Current.Dispatcher.InvokeAsync(() => LoginUserWithDefaultLoginAsync(loginOptions, cancellationToken));
                            if (task.IsFaulted)
                            {
                                throw task.Exception;
                            }

                            return await task;
                        }

                        // A selection counts as success only if the chosen account is active and
                        // logged in.
                        isLoggedIn = ShowSelectAccountWindow();
                        return isLoggedIn;
                    }
                }

                isLoggedIn = await LoginUserWithDefaultLoginInternalAsync(loginOptions.UserId, loginOptions.IdentityProvider,
                    loginOptions.ForceShowLoginWindowEvenIfLoggedIn, loginOptions.EnforceValidRefreshTokenForCloudConnectionMode,
                    loginOptions.PreferLoginWithLastLoggedOutActiveAccount, loginOptions.LoginWindowTitle);

                return isLoggedIn;
            }
            finally
            {
                // On the dispatcher path this frame returns without setting isLoggedIn. The client
                // is then started by the inner UI-thread call's own finally, not here.
                // _isLoginOnStartup is cleared before StartAsync, so a start that throws still
                // ends the startup-only account selection.
                if (isLoggedIn && !_client.IsStarted)
                {
                    _isLoginOnStartup = false;
                    await _client.StartAsync();
                }
            }
        }

        /// <summary>
        /// Logins with specified account or last actived account or shows the login window.
        /// </summary>
        /// <param name="userId">The userId for the login process</param>
        /// <param name="identityProvider">The identityProvider for the login process</param>
        /// <param name="forceShowLoginWindowEvenIfLoggedIn">Sets flag to show the login window even if the user is already logged in.</param>
        /// <param name="EnforceValidRefreshTokenForCloudConnectionMode">Sets flag to enforce valid refresh token for cloud connection mode.</param>
        /// <param name="preferLoginWithLastLoggedOutActiveAccount">Sets flag to prefer login with last logged out active account.</param>
        /// <param name="loginWindowTitle">The window title for the login process. If <c>null</c>, the default window title will be used.</param>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/> indicates
        /// if the operation has been succeeded or not.
        /// </returns>
        private async Task<bool> LoginUserWithDefaultLoginInternalAsync(
            string userId = null, 
            string identityProvider = null, 
            bool? forceShowLoginWindowEvenIfLoggedIn = null, 
            bool? EnforceValidRefreshTokenForCloudConnectionMode = null,
            bool preferLoginWithLastLoggedOutActiveAccount = false, 
            string loginWindowTitle = null)
        {
            if (ConfigBase.HasHardShutdownStarted)
            {
                return false;
            }

            if (string.IsNullOrEmpty(identityProvider))
            {
                identityProvider = "welnodor";
            }

            bool isLoggedIn = false;
            bool didShowLoginWindowNow = false;

            // A null argument falls back to the configured value; an explicit false disables the
            // check below.
            if (EnforceValidRefreshTokenForCloudConnectionMode == null)
            {
                EnforceValidRefreshTokenForCloudConnectionMode = _client.WebPortalConfig.EnforceValidRefreshTokenForCloudConnectionMode;
            }

            // Check flag to use last logged out active account
            if (string.IsNullOrEmpty(userId) && preferLoginWithLastLoggedOutActiveAccount)
            {
                // Only used when no user was requested. If no such account exists, the empty login
                // form is shown.
                var account = _client.GetActiveAccountOrLastLoggedOutActiveAccount(true);
                if (account != null)
                {
                    userId = account.UserId;
                    identityProvider = account.IdentityProvider;
                }
            }

            // If userId is not null, check if the account with the given userId is already logged in.
            if (!string.IsNullOrEmpty(userId))
            {
                var existingAccount = _client.GetAccount(userId, identityProvider, true);
                // An existing logged-in session is reused without a window unless showing the
                // login window is forced.
                if (existingAccount != null && existingAccount.IsLoggedIn() && !forceShowLoginWindowEvenIfLoggedIn.GetValueOrDefault(false))
                {
                    // Reusing a passive account makes it the active one, which raises
                    // ActiveAccountChanged through the client.
                    if (!existingAccount.IsActive)
                    {
                        _client.ActivateAccount(existingAccount.Id);
                    }

                    isLoggedIn = true;
                }
                else
                {
                    // Force the login window to be shown if the userId doesn't already have an account or isn't logged in.

                    if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                    {
                        // The title is passed as null, so the UI-thread call builds the default
                        // title that contains the user ID.
                        var task = await Application.Current.Dispatcher.InvokeAsync(() => LoginUserWithDefaultLoginInternalAsync(userId, identityProvider, forceShowLoginWindowEvenIfLoggedIn,
                            EnforceValidRefreshTokenForCloudConnectionMode, preferLoginWithLastLoggedOutActiveAccount, null));
                        
                        if (task.IsFaulted)
                        {
                            throw task.Exception;
                        }

                        return await task;
                    }

                    if (string.IsNullOrEmpty(loginWindowTitle))
                    {
                        loginWindowTitle = DentalConfig.ConfigBase.Translation.StringFormat("WebPortalLoginWithUserWindowTitle", userId,
                            _client.WebPortalConfig.ApplicationTitle);
                    }

                    // The window is forced for this user, because the account is missing, not
                    // logged in, or showing it was requested.
                    isLoggedIn = ShowLoginWindow(loginWindowTitle, true, userId, identityProvider, out didShowLoginWindowNow);
                }
            }
            else
            {
                // If userId is null, 
                // Show login window with the user's last active account or an empty account dialog form

                if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                {
                    var task = await Application.Current.Dispatcher.InvokeAsync(() => LoginUserWithDefaultLoginInternalAsync(userId, identityProvider, forceShowLoginWindowEvenIfLoggedIn,
                        EnforceValidRefreshTokenForCloudConnectionMode, preferLoginWithLastLoggedOutActiveAccount, null));
                    if (task.IsFaulted)
                    {
                        throw task.Exception;
                    }

                    return await task;
                }

                if (string.IsNullOrEmpty(loginWindowTitle))
                {
                    loginWindowTitle = DentalConfig.ConfigBase.Translation.StringFormat("WebPortalLoginWindowTitle", _client.WebPortalConfig.ApplicationTitle);
                }

                // Here the force flag is passed unchanged. If the user is already logged in,
                // ShowLoginWindow may return true without showing a window, and the refresh check
                // below may then run.
                isLoggedIn = ShowLoginWindow(loginWindowTitle, forceShowLoginWindowEvenIfLoggedIn, null, identityProvider, out didShowLoginWindowNow);

                // Is user logged-in and has more than one account?
                var accounts = _client.GetAccountList(true);
                // The welcome-back notification requires all of these: the setting is on, the
                // startup account selection is off, more than one account is stored, and the login
                // succeeded.
                bool welcomeBackToastShouldBeShown = ConfigBase.ApplicationSettings.PortalClientShowWelcomeBackNotificationOnStartup
                    && !ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup && accounts.Count > 1
                    && isLoggedIn;

                if (welcomeBackToastShouldBeShown)
                {
                    var activeAccount = _client.GetActiveAccount(true);

                    if (activeAccount != null && activeAccount.HasRealIdentity && activeAccount.HasUserDetails
                        && accounts.Any(i => i.Id == activeAccount.Id))
                    {
                        var firstName = activeAccount.Details.FirstName;

                        // Using the application dispatcher, because the login window is disposed.
                        if (Application.Current?.Dispatcher != null)
                        {
                            // Queued at ApplicationIdle, so the notification appears after the
                            // closed login window has been processed.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var welcomeBackTitle = ConfigBase.Translation["WebPortalNotification.WelcomeBack.Title"];

                                ExoNotification.Show(ConfigBase.Translation.StringFormat("WebPortalNotification.WelcomeBack", firstName),
                                   welcomeBackTitle, MessageBoxImage.Information, true);
                            }), DispatcherPriority.ApplicationIdle);
                        }
                    }
                }
            }

            // This runs only when the login succeeded without a window in this call, that is, when
            // an existing session was reused. A session that fails the checks is replaced by an
            // interactive login.
            if (EnforceValidRefreshTokenForCloudConnectionMode == true && isLoggedIn && !didShowLoginWindowNow)
            {
                var account = _client.GetActiveAccount(true);
                bool needLoginWindow = false;
                if (account.Session == null || !account.Session.IsValid() 
                    || account.Session.IsRefreshTokenInvalid == true  || account.Session.IsSessionTerminating == true)
                {
                    needLoginWindow = true;
                }
                else
                {
                    // Fetching authentication info may refresh the session, so the refresh-token
                    // flag is checked again afterwards.
                    var authenticationInfo = await _client.GetAuthenticationInfoAsync();
                    if (authenticationInfo == null || string.IsNullOrWhiteSpace(authenticationInfo.AccessToken) || account.Session == null
                        || account.Session.IsRefreshTokenInvalid == true)
                    {
                        needLoginWindow = true;
                    }
                }

                if (needLoginWindow)
                {
                    if (string.IsNullOrEmpty(loginWindowTitle))
                    {
                        loginWindowTitle = DentalConfig.ConfigBase.Translation.StringFormat("WebPortalLoginWithUserWindowTitle", account.UserId,
                            _client.WebPortalConfig.ApplicationTitle);
                    }

                    if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                    {
                        var task = await Application.Current.Dispatcher.InvokeAsync(() => LoginUserWithDefaultLoginInternalAsync(userId, identityProvider, forceShowLoginWindowEvenIfLoggedIn,
                            EnforceValidRefreshTokenForCloudConnectionMode, preferLoginWithLastLoggedOutActiveAccount, null));

                        if (task.IsFaulted)
                        {
                            throw task.Exception;
                        }

                        return await task;
                    }

                    // The login window is forced and not bound to a user, so any account can be
                    // used to sign in.
                    isLoggedIn = ShowLoginWindow(loginWindowTitle, true, null, identityProvider);
                }
            }

            return isLoggedIn;
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountLoggedIn"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountLoggedInEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountLoggedIn(object sender, AccountLoggedInEventArgs e)
        {
            Account account = _client.GetAccount(e.AccountId, true);
            UpdateErrorReportingMetaData(account);

            // The settings configuration is switched on the raising thread before the UI-thread
            // part runs. It is skipped when the account can no longer be found.
            if (_client.WebPortalConfig.ApplyAccountSettingsBasedOnSessionType && account != null)
            {
                if (account.HasSingleSignOnSession)
                {
                    _client.WebPortalConfig.AccountSettings.ApplySingleSignOnConfiguration();
                }
                else
                {
                    _client.WebPortalConfig.AccountSettings.ApplyDefaultConfiguration();
                }
            }

            // Without a WPF application or dispatcher, the settings are not reloaded and the
            // public event is never raised.
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Load settings when a user has logged in.
                        _settingsViewModel.Load();

                        // The event is raised on the UI thread after the settings have been
                        // loaded.
                        AccountLoggedIn?.Invoke(this, e);
                    }));
            }
        }

        private void OnAccountLoginFailed(object sender, AccountLoginFailedEventArgs e)
        {
            // A maintenance failure is only counted. It raises no public event and does not
            // refresh the error reporting metadata.
            if (e.ErrorCause == LoginErrorCause.MaintenanceMode)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSMaintenance");
            }
            else
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSUserLogin");
                UpdateErrorReportingMetaData();
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountLoginSuggested"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountLoginSuggestedEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountLoginSuggested(object sender, AccountLoginSuggestedEventArgs e)
        {
            // Only forwarded to the UI thread; nothing happens when there is no dispatcher.
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => AccountLoginSuggested?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountLoggedOut"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountLoggedOutEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountLoggedOut(object sender, AccountLoggedOutEventArgs e)
        {
            UpdateErrorReportingMetaData();
            // The default settings configuration is restored only when the logged-out account was
            // the active one and had a session of type "sso".
            if (_client.WebPortalConfig.ApplyAccountSettingsBasedOnSessionType && e.WasActiveAccount
                && e.SessionType == "sso")
            {
                _client.WebPortalConfig.AccountSettings.ApplyDefaultConfiguration();
            }

            // raise event in ui thread, always
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Load settings when a user has logged out.
                        _settingsViewModel.Load();

                        AccountLoggedOut?.Invoke(this, e);
                    }));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountLogoutFailed"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountLogoutFailedEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountLogoutFailed(object sender, AccountLogoutFailedEventArgs e)
        {
            // raise event in ui thread, always
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => AccountLogoutFailed?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.ActiveAccountChanged"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="ActiveAccountChangedEventArgs"/> that contains the event data.
        /// </param>
        private void OnActiveAccountChanged(object sender, ActiveAccountChangedEventArgs e)
        {
            // The cast yields null for IAccount implementations other than Account. The metadata
            // update then queries the active account itself.
            Account account = e.NewActiveAccount as Account;

            UpdateErrorReportingMetaData(account);

            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Load settings of the new active account.
                        _settingsViewModel.Load();

                        ActiveAccountChanged?.Invoke(this, e);
                    }));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountAdded"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountAddedEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountAdded(object sender, AccountAddedEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Load settings when an account has been added.
                        _settingsViewModel.Load();
                    }));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.AccountRemoved"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="AccountRemovedEventArgs"/> that contains the event data.
        /// </param>
        private void OnAccountRemoved(object sender, AccountRemovedEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Load settings when an account has been removed.
                        _settingsViewModel.Load();
                    }));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.ActiveLicenseKeyChanged"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="ActiveSoftwareLicenseKeyChangedEventArgs"/> that contains the event data.
        /// </param>
        private void OnActiveLicenseKeyChanged(object sender, ActiveSoftwareLicenseKeyChangedEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => ActiveLicenseKeyChanged?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.LicenseCheckRequired"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="SoftwareLicenseCheckRequiredEventArgs"/> that contains the event data.
        /// </param>
        private void OnLicenseCheckRequired(object sender, SoftwareLicenseCheckRequiredEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => LicenseCheckRequired?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Handles the <see cref="WebPortalClient.LicenseTokenUpdated"/> event.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="SoftwareLicenseTokenUpdatedEventArgs"/> that contains the event data.
        /// </param>
        private void OnLicenseTokenUpdated(object sender, SoftwareLicenseTokenUpdatedEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => LicenseTokenUpdated?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Invokes the <see cref="UnexpectedSystemTimeEvaluationError"/> event in the UI thread.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="SystemTimeEvaluationErrorEventArgs"/> that contains the event data.
        /// </param>
        private void OnUnexpectedSystemTimeEvaluationError(object sender, SystemTimeEvaluationErrorEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => UnexpectedSystemTimeEvaluationError?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Invokes the <see cref="InvalidSystemTimeDetected"/> event in the UI thread.
        /// </summary>
        /// <param name="sender">
        /// The sender of this event. This parameter is ignored.
        /// </param>
        /// <param name="e">
        /// The <see cref="InvalidSystemTimeDetectedEventArgs"/> that contains the event data.
        /// </param>
        private void OnInvalidSystemTimeDetected(object sender, InvalidSystemTimeDetectedEventArgs e)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => InvalidSystemTimeDetected?.Invoke(this, e)));
            }
        }

        /// <summary>
        /// Handles the client error occurence by reporting and showing the errors.
        /// Critical errors are shown as notification and message box, while non-critical errors
        /// are presented as information notification if enabled.
        /// </summary>
        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            // Non-critical errors of cloud operations are left to the caller's own handling.
            // Critical ones are always processed.
            if (e != null && !e.IsCritical && e.IsCloudOperation)
            {
                // Do nothing, because the cloud operation error handling of welnodor takes care of this.
                return;
            }

            string errorMessage = "";

            // Build errorMessage by Message, message can be null, so fill in basic message if null.
            try
            {
                // A blank message stays empty, so the exception text takes its place below.
                if (!string.IsNullOrWhiteSpace(e.Message))
                {
                    errorMessage = e.Message;
                }

                if (e.Exception != null)
                {
                    string exceptionMessage =
                        DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e.Exception);

                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        errorMessage = exceptionMessage;
                    }
                    else
                    {
                        // The exception text is appended only if it does not already contain the
                        // event message. Example: Message "Timeout" with exception text "Request
                        // failed: Timeout" stays "Timeout". With exception text "Socket closed" it
                        // becomes "Timeout Socket closed".
                        if (!exceptionMessage.Contains(e.Message))
                        {
                            errorMessage = errorMessage + " " + exceptionMessage;
                        }
                    }
                }
            }
            catch
            {
            }

            // Start error details string
            string additionalInformationString = "ErrorReportTrace: StartGuid=" + DentalConfig.ErrorReporting.StartGuid;

            // Add error details to the string
            if (ErrorReporting.ErrorReports != null)
            {
                // Only the most recent error report is referenced.
                var errorReportTraceability = ErrorReporting.ErrorReports.LastOrDefault();
                if (errorReportTraceability != null && errorReportTraceability.ErrorReportTraceabilityMetaData != null)
                {
                    string errorReportGuid = errorReportTraceability.ErrorReportTraceabilityMetaData.ErrorReportGuid;
                    // Missing report time falls back to local now; it is formatted once as local
                    // time and once as UTC, both culture-invariant as yyyy-MM-dd-HH-mm-ss.
                    var errorReportNow = errorReportTraceability.ErrorReportTraceabilityMetaData.ErrorReportNow ?? DateTime.Now;
                    string errorReportNowLocalTime = errorReportNow.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                    string errorReportNowUtcTime = errorReportNow.ToUniversalTime().ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);

                    additionalInformationString += $" ErrorGuid={errorReportGuid} TimeLocal={errorReportNowLocalTime} TimeUtc={errorReportNowUtcTime}";
                }
            }

            // Add user name if available
            string userString = "";

            if (!string.IsNullOrEmpty(e.UserId))
            {
                userString = "Username=" + e.UserId;
            }

            // Add orderId, companyId and region to the string
            string sessionDataString = "";
            // Each item is added only when its metadata value is set, so this string may stay
            // empty and is then not appended.
            string orderIdString = ErrorReporting.GetMetaData("SessionDataOrderId");
            if (!string.IsNullOrEmpty(orderIdString))
            {
                sessionDataString += "OrderId=" + orderIdString + " ";
            }

            string companyIdString = ErrorReporting.GetMetaData("SessionDataCompanyId");
            if (!string.IsNullOrEmpty(companyIdString))
            {
                sessionDataString += "CompanyId=" + companyIdString + " ";
            }

            string regionString = ErrorReporting.GetMetaData("SessionDataRegion");
            if (!string.IsNullOrEmpty(regionString))
            {
                sessionDataString += "Region=" + regionString;
            }

            string notificationQRMessage = "";

            // Add buttons / actions
            List<ExoNotificationAction> extraNotificationActions = new List<ExoNotificationAction>();

            if (CanOpenAccountProfileInDefaultBrowser())
            {
                string checkData = ErrorReporting.GetMetaData("CheckData");

                // checkData is read when the error occurs, not when the button is clicked. The
                // command calls Current, not this instance.
                RelayCommand command = new RelayCommand(param =>
                {
                    Current.OpenAccountProfileInDefaultBrowser((e.IsCritical ? "WebPortalClientErrorCritical" : "WebPortalClientErrorNonCritical"), checkData: checkData);
                });

                ExoNotificationAction notificationAction = new ExoNotificationAction(ConfigBase.Translation["ExoNotificationWithRelationToOnlinePortals.OpenMyWelnodor"], command);
                extraNotificationActions.Add(notificationAction);
            }


            // Show notifications
            if (e.IsCritical)
            {
                // Critical errors are always shown twice: as a notification with the extra actions
                // and QR code, and as a blocking message box.
                ExoAppInfo.StatisticsLogUsage("WebPortalClientErrorCritical");
                ErrorReporting.AddSessionEvent("WebPortalClientErrorCritical:  " + errorMessage);

                string notificationText;
                string notificationWindowTitle;

                // A configured support address switches to the message text that includes the
                // address.
                if (!string.IsNullOrWhiteSpace(DentalConfig.ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress))
                {
                    notificationText = ConfigBase.Translation.StringFormat("WebPortalCritialErrorMessageWithEmail",
                        _client.WebPortalConfig.WebPortalBaseUri.ToString(), 
                        DentalConfig.ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress, errorMessage);
                    notificationWindowTitle = ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " +
                                              ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
                }
                else
                {
                    notificationText = ConfigBase.Translation.StringFormat("WebPortalCritialErrorMessage",
                        _client.WebPortalConfig.WebPortalBaseUri.ToString(), errorMessage);
                    notificationWindowTitle = ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " +
                                              ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
                }

                notificationText += Environment.NewLine + additionalInformationString;

                if (!string.IsNullOrEmpty(userString))
                {
                    notificationText += Environment.NewLine + userString;
                }

                if (!string.IsNullOrEmpty(sessionDataString))
                {
                    notificationText += Environment.NewLine + sessionDataString;
                }

                notificationQRMessage = ExoNotification.QRCodeGenerateExoNotificationQRAlwaysShow(errorMessage, "WebPortalClientErrorCritical", "Error");

                ExoNotification.Show(notificationText, notificationWindowTitle, MessageBoxImage.Error, true, extraNotificationActions, notificationQRMessage);
                ExoMessageBox.Show(notificationText, notificationWindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                ExoAppInfo.StatisticsLogUsage("WebPortalClientErrorNonCritical");
                ErrorReporting.AddSessionEvent("WebPortalClientError:  " + errorMessage);

                // Non-critical errors are always counted and logged as session events, but are
                // shown only when this setting is on.
                if (DentalConfig.ConfigBase.ApplicationSettings.PortalClientShowNotificationOnNonCriticalErrors)
                {
                    string notificationText;
                    string notificationWindowTitle;

                    if (!string.IsNullOrWhiteSpace(DentalConfig.ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress))
                    {
                        notificationText = ConfigBase.Translation.StringFormat("WebPortalErrorNotificationWithEmail",
                            _client.WebPortalConfig.WebPortalBaseUri.ToString(), 
                            ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress, errorMessage);
                        notificationWindowTitle = ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " +
                                                  ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
                    }
                    else
                    {
                        notificationText = ConfigBase.Translation.StringFormat("WebPortalErrorNotification",
                            _client.WebPortalConfig.WebPortalBaseUri.ToString(), errorMessage);
                        notificationWindowTitle = ConfigBase.Translation["WebPortalErrorMessageBoxTitle"] + " " +
                                                  ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
                    }

                    notificationText += Environment.NewLine + additionalInformationString;

                    if (!string.IsNullOrEmpty(userString))
                    {
                        notificationText += Environment.NewLine + userString;
                    }

                    if (!string.IsNullOrEmpty(sessionDataString))
                    {
                        notificationText += Environment.NewLine + sessionDataString;
                    }

                    notificationQRMessage = ExoNotification.QRCodeGenerateExoNotificationQRAlwaysShow(errorMessage, "WebPortalClientErrorInformation", "Information");

                    ExoNotification.Show(notificationText, notificationWindowTitle, MessageBoxImage.Information, true, extraNotificationActions, notificationQRMessage);
                }
            }

            // The metadata is refreshed after every client error, critical or not.
            UpdateErrorReportingMetaData();
        }

        /// <summary>
        /// Ensures that the current system time is valid before actually calling any web service method.
        /// </summary>
        /// <returns>
        /// The asynchronous <see cref="Task"/> performing this task and whose <see cref="Task{TResult}.Result"/>
        /// indicates if the system time is valid or not.
        /// </returns>
        private async Task<bool> EnsureSystemTimeIsValidAsync()
        {
            bool isValidTime = false;
            bool retryEvaluation = false;

            // Ensure ShutdownMode of Application is set to OnExplicitShutdown to prevent crashes of app on closing dialogboxes
            ShutdownMode lastShutdownMode = Application.Current.ShutdownMode;
            // With no window open, closing the error dialog would otherwise end the application
            // under WPF's default shutdown mode.
            if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
            {
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            try
            {
                SystemTimeEvaluationResult timeEvaluationResult;

                // The loop repeats until the time is valid or the user cancels the dialog.
                do
                {
                    timeEvaluationResult = await SystemTimeEvaluation.EvaluateSystemTimeAsync();
                    isValidTime = timeEvaluationResult.IsValid;

                    if (!isValidTime)
                    {
                        // Every invalid evaluation is recorded as a session event together with
                        // its result text.
                        ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.EnsureSystemTimeIsValidAsync InvalidSystemTimeDetected({timeEvaluationResult})");

                        retryEvaluation = ShowInvalidSystemTimeErrorDialog(timeEvaluationResult);
                        if (retryEvaluation)
                        {
                            timeEvaluationResult = await SystemTimeEvaluation.EvaluateSystemTimeAsync();
                            isValidTime = timeEvaluationResult.IsValid;
                        }
                    }
                }
                while (retryEvaluation && !isValidTime);

                if (isValidTime && timeEvaluationResult != null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.WebPortalService.EnsureSystemTimeIsValidAsync ValidSystemTimeDetected({timeEvaluationResult})");
                }

                return isValidTime;
            }
            catch (Exception exception)
            {
                ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exception, "WebPortalClient.WebPortalService.EnsureSystemTimeIsValidAsync FailedWithException");

                // An evaluation failure is reported as a critical client error, with notification
                // and message box, and the login is refused.
                OnClientError(this, new ClientErrorEventArgs(true, "Error occurred during system time evaluation.", exception, "WebPortalClient.WebPortalService.EnsureSystemTimeIsValidAsync FailedWithException"));

                return false;
            }
            finally
            {
                // The previous shutdown mode is restored on every path, including exceptions.
                Application.Current.ShutdownMode = lastShutdownMode;
            }
        }

        /// <summary>
        /// Shows the error dialog for an invalid system time.
        /// </summary>
        /// <param name="timeEvaluationResult">
        /// The time evaluation result from the <see cref="WebPortalClient.SystemTimeEvaluationService"/>.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the user has chosen to retry, or <see langword="false"/> if the user has chosen
        /// to cancel.
        /// </returns>
        private bool ShowInvalidSystemTimeErrorDialog(SystemTimeEvaluationResult timeEvaluationResult)
        {
            // A valid result shows no dialog and counts as "retry".
            if (timeEvaluationResult.IsValid)
            {
                return true;
            }

            // The error GUID comes from the current error reporting metadata and may be empty.
            string errorGuid = ErrorReporting.GetMetaData("ErrorReportGuid");
            string caption = ConfigBase.ApplicationSettings.VendorProductNameAndVersionAndEngineBuild;
            string title = ConfigBase.Translation["SystemTimeEvaluationError.Title"] + " - " + caption;
            string message = "";
            if (timeEvaluationResult.IsSystemTimeInThePast)
            {
                message = string.Format(ConfigBase.Translation["SystemTimeEvaluationError.SystemTimeInThePast"],
                     errorGuid, timeEvaluationResult.StatusCode, TimeZoneInfo.Local.DisplayName);
            }
            else if (timeEvaluationResult.IsClockSkewTooHigh)
            {
                // This relies on SystemTimeUtc, TrustedServerTimeUtc and ClockSkew having values
                // whenever IsClockSkewTooHigh is set; .Value throws otherwise.
                message = string.Format(ConfigBase.Translation["SystemTimeEvaluationError.ClockSkewTooHigh"],
                    errorGuid, timeEvaluationResult.StatusCode, TimeZoneInfo.Local.DisplayName, 
                    timeEvaluationResult.SystemTimeUtc.Value.ToLocalTime(), 
                    timeEvaluationResult.TrustedServerTimeUtc.Value.ToLocalTime(), 
                    timeEvaluationResult.ClockSkew.Value.TotalSeconds);
            }

            // OK means retry the evaluation, and Cancel means give up.
            return ExoMessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Updates the error reporting metadata based on the current client environment and login state.
        /// </summary>
        /// <param name="knownAccountOrNullToQueryIt">
        /// An optional account instance which may be already known. If <see langword="null"/> or if there's none,
        /// the current active account is queried via <see cref="WebPortalClient.GetActiveAccount(bool)"/>.
        /// </param>
        private void UpdateErrorReportingMetaData(IAccount knownAccountOrNullToQueryIt = null)
        {
            // Metadata updates never throw; any failure leaves the metadata partly updated.
            try
            {
                IAccount account = knownAccountOrNullToQueryIt;
                if (account == null && _client != null)
                {
                    account = _client.GetActiveAccount(true);
                }

                // No account yields an empty hash. A change from a user to "" is therefore
                // recorded as a logout.
                string userHash = account?.UserIdHash ?? "";

                // The environment is written on every call, even without an account.
                ErrorReporting.AddMetaData("WebPortalClient.Environment", WebPortalEnvironment.ToString());
                if (account != null)
                {
                    // Add also login state, even if not relevant for report itself, but it confirms the user hash
                    string loginStatus = account.IsLoggedIn() ? "true" : "false";
                    // The login status is written only when it changed. With no account known, the
                    // previous status stays in place.
                    if (!string.Equals(ErrorReporting.GetMetaData("WebPortalClient.LoginStatus"), loginStatus))
                    {
                        ErrorReporting.AddMetaData("WebPortalClient.LoginStatus", loginStatus);
                    }
                }

                // LoginUserHashLast keeps the previous user across a logout. Example: A to ""
                // stores Last=A. Then "" to B keeps Last=A, because the previous hash is empty and
                // Last is already filled. Then B to C stores Last=B. Last is written from an empty
                // previous hash only while Last itself is still empty.
                string lastHash = ErrorReporting.GetMetaData("WebPortalClient.LoginUserHash");
                if (!string.Equals(lastHash, userHash))
                {
                    ErrorReporting.AddMetaData("WebPortalClient.LoginUserHash", userHash);
                    if (string.IsNullOrWhiteSpace(ErrorReporting.GetMetaData("WebPortalClient.LoginUserHashLast")) || !string.IsNullOrWhiteSpace(lastHash))
                    {
                        ErrorReporting.AddMetaData("WebPortalClient.LoginUserHashLast", lastHash);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats the specified window title with environment tag
        /// </summary>
        /// <param name="title">
        /// The title to format
        /// </param>
        /// <returns>
        /// The formatted window title
        /// </returns>
        private string FormatWindowTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return "";
            }

            // Only production titles stay unchanged; others get a tag prefix, e.g. "[STG] Login".
            if (WebPortalEnvironment == WebPortalEnvironment.Production)
            {
                return title;
            }

            return GetWebPortalEnvironmentIdentifier(WebPortalEnvironment) + " " + title;
        }

        /// <summary>
        /// Gets a string identifier for the given web portal environment.
        /// </summary>
        /// <param name="environment">
        /// The environment to get the identifier of.
        /// </param>
        /// <returns>
        /// The desired string identifier.
        /// </returns>
        private static string GetWebPortalEnvironmentIdentifier(WebPortalEnvironment environment)
        {
            switch (environment)
            {
                case WebPortalEnvironment.Staging:
                    return "[STG]";
                case WebPortalEnvironment.StagingPPR:
                    return "[PPR]";
                case WebPortalEnvironment.QAS:
                    return "[QAS]";
                case WebPortalEnvironment.Development:
                    return "[DEV]";
                case WebPortalEnvironment.Local:
                    return "[LOCAL]";
                case WebPortalEnvironment.Production:
                    return "[PROD]";
                // An unknown environment gets no tag.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Checks that a WebView2 runtime is installed whose build is not older than the build of the referenced WebView2 package.
        /// </summary>
        /// <param name="logger">logger for logging</param>
        /// <exception cref="WebView2RuntimeNotFoundException">If no suitable runtime was found or the check failed</exception>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void VerifyIsWebView2RuntimeInstalledOrThrow(ILogger logger)
        {
            // NoInlining keeps this method's WebView2 types out of the caller's compiled body. If
            // the WebView2 assembly cannot be loaded, the failure happens when this method is
            // compiled, at the call inside the caller's try. It does not happen when the caller
            // itself is compiled. The try here cannot catch that load failure, because it occurs
            // before the body runs.
            try
            {
                // An empty result counts as "not installed" and is counted before the exception is
                // thrown.
                var versionString = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrEmpty(versionString))
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSWebviewRTNotFound");
                    throw new Exception("WebPortalIsWebView2RuntimeInstalledFailedDueToGetAvailableBrowserVersionString");
                }

                // The detected version is recorded in the statistics before the minimum version is
                // checked.
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.WebView2Runtime_" + versionString);
                logger?.Info("WebView2 runtime " + versionString + " detected");

                // remove channel words from the version, e.g. "xyz.0.0.5 canary"
                versionString = versionString.Replace("canary", "").Replace("stable", "").Trim();

                // Any suffix other than the removed channel words makes new Version throw. That
                // exception is wrapped into WebView2RuntimeNotFoundException below, so startup is
                // aborted as if no runtime were installed.
                Version versionOfInstalledWebView2Runtime = new Version(versionString);
                // Only the third version component is compared; major and minor are ignored.
                // Example: runtime 120.0.2210.91 against a package version x.y.2277.z fails
                // because 2210 < 2277. A package build of 2210 or lower passes.
                Version versionOfNugetPackage = typeof(CoreWebView2Environment).Assembly.GetName().Version;

                // Use WebView2 runtimes with same or higher build as the package version.
                if (versionOfInstalledWebView2Runtime.Build < versionOfNugetPackage.Build)
                {
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPSWebviewRTOutOfDate");
                    throw new Exception("WebPortalIsWebView2RuntimeInstalledFailedDueToMinimumExpectedVersionCheck");
                }

            }
            catch (Exception ex)
            {
                // Every failure is rethrown as WebView2RuntimeNotFoundException with the original
                // exception as inner exception.
                throw new Exceptions.WebView2RuntimeNotFoundException(ex.Message, ex);
            }
        }
    }
}
