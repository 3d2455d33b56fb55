using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Holds the web portal configuration data.
    /// </summary>
    public sealed class WebPortalConfig : IWebPortalConfig
    {
        /// <summary>
        /// Null until DisableBrowserCertificateChecksForLocalEnvironment is first read. From then
        /// on it holds whether the command-line switch was present.
        /// </summary>
        private bool? _disableBrowserCertificateChecksForLocalEnvironment = null;

        /// <summary>
        /// Gets or sets the <see cref="WebPortalEnvironment"/>.
        /// </summary>
        public WebPortalEnvironment WebPortalEnvironment
        {
            // Also gates DisableBrowserCertificateChecksForLocalEnvironment, which can be true
            // only for Local.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="WebPortalClientFlags"/>.
        /// </summary>
        public WebPortalClientFlags WebPortalClientFlags
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="Uri"/> of the WebPortal.
        /// </summary>
        public Uri WebPortalBaseUri
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the identifier used to identify the client at the Auth server.
        /// </summary>
        public string ClientId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the client version used to identify the client at the Auth server.
        /// </summary>
        public string ClientVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying where the account credentials and settings can be stored.
        /// </summary>
        public string DataStorePath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying if the data store should be reset on intialization.
        /// </summary>
        public bool ResetDatabase
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the title of the application.
        /// </summary>
        public string ApplicationTitle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        public string ApplicationName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product name of the application.
        /// </summary>
        public string ApplicationProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the application version.
        /// </summary>
        public Version ApplicationVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the application branch.
        /// </summary>
        public string ApplicationBranch
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the application CID.
        /// </summary>
        public int ApplicationCID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the vendor of the product which is bundled with the package.
        /// </summary>
        public string VendorProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the version of the product which is bundled with the package.
        /// </summary>
        public string VendorProductVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the last digits of the engine version.
        /// </summary>
        public int EngineBuild
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the application settings provider.
        /// </summary>
        public string ApplicationSettingsProviderName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the path of the application user settings file.
        /// </summary>
        public string ApplicationUserSettingsFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the directory where the user settings have been stored.
        /// </summary>
        public string ApplicationUserSettingsDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether the user
        /// should be forced to login if the user already is
        /// logged in and if the most recent refresh attempt
        /// has failed.
        /// </summary>
        public bool SuggestLoginAfterRefreshFails
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying after how many days the user
        /// should be forced to login if the user already is logged in and if the most
        /// recent refresh attempt has failed.
        /// </summary>
        public int SuggestLoginAfterNumberOfDays
        {
            // Must not be negative; Validate allows zero.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the wait handle timeout for the 
        /// access synchronizer in seconds.
        /// </summary>
        public int AccessSynchronizerLegacyWaitHandleTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the command queue disposal timeout
        /// in seconds.
        /// </summary>
        public int CommandQueueDisposalTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying if the login of <see cref="WebPortalService"/> enforces a valid refresh token check.
        /// </summary>
        public bool EnforceValidRefreshTokenForCloudConnectionMode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the amount of seconds to wait before the session timer
        /// performs the first refresh.
        /// </summary>
        public int SessionTimerInitialDueTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the default due time after which the session timer
        /// triggers the refreshes.
        /// </summary>
        public int SessionTimerDefaultDueTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the amount of seconds to wait before the session timer
        /// performs the first refresh after an account login status change (logged in -> logged out
        /// or opposite).
        /// </summary>
        public int SessionTimerDueTimeAfterAccountLoginStateChanged
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether the session timer should refresh passive accounts.
        /// </summary>
        public bool SessionTimerRefreshesPassiveAccounts
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a dictionary of key/value pairs that will be added to login requests.
        /// </summary>
        public IReadOnlyDictionary<string, string> LoginQueryParameters
        {
            // Validate replaces a null value with an empty dictionary.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the browser configuration.
        /// </summary>
        public BrowserConfig BrowserConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the account settings configuration.
        /// </summary>
        public AccountSettingsConfiguration AccountSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether the account settings based on the session type should be applied.
        /// </summary>
        public bool ApplyAccountSettingsBasedOnSessionType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="WebPortalApiClientConfig"/> of the web portal client.
        /// </summary>
        public WebPortalApiClientConfig WebPortalApiClientConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="LicenseServerApiClientConfig"/> of the web portal client.
        /// </summary>
        public LicenseServerApiClientConfig LicenseServerApiClientConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the private/public key pair for session validation.
        /// </summary>
        public IKeyProvider SessionKeyProvider
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the private/public key pair for license validation.
        /// </summary>
        public IKeyProvider LicenseKeyProvider
        {
            get;
            // Required by Validate even when the software license module is disabled.
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether the module of the software license is used.
        /// </summary>
        public bool IsSoftwareLicenseModuleEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the software license server environment.
        /// </summary>
        public SoftwareLicenseServerEnvironment LicenseServerEnvironment
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the license token validation handler.
        /// </summary>
        public LicenseTokenValidationHandler LicenseTokenValidationHandler
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a delegate eturning data which should be send by the license server  
        /// with the request to obtain a new license.
        /// </summary>
        public Func<string> GetLicenseCheckData
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the timespan in seconds before the software license is
        /// validated the first time.
        /// </summary>
        public int LicenseEvaluationDueTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying the polling interval in seconds to check the
        /// software license.
        /// </summary>
        public int LicenseEvaluationInterval
        {
            // Must be greater than zero when the software license module is enabled.
            get;
            set;
        }

        /// <summary>
        /// Gets a value specifying whether certificate checks for the browser are disabled
        /// for local environments.
        /// </summary>
        public bool DisableBrowserCertificateChecksForLocalEnvironment
        {
            get
            {
                // The command line is scanned only on the first get, and the result is cached in
                // the nullable field. A null field means no scan has been done yet.
                if (!_disableBrowserCertificateChecksForLocalEnvironment.HasValue)
                {
                    // Compares each whole argument with the switch, ignoring case under invariant
                    // rules. An argument with anything added to the switch text, such as a value,
                    // does not count.
                    _disableBrowserCertificateChecksForLocalEnvironment = Environment.GetCommandLineArgs().Any(arg => arg.Equals("/PortalClientDisableBrowserCertificateChecksForLocalEnvironment", StringComparison.InvariantCultureIgnoreCase));
                }
                // Only the presence of the switch is cached. The environment is compared on every
                // get, so the result follows later changes to WebPortalEnvironment and is false
                // outside Local even when the switch was passed.
                return _disableBrowserCertificateChecksForLocalEnvironment.GetValueOrDefault(false) &&
                       WebPortalEnvironment == WebPortalEnvironment.Local;
            }
        }

        /// <summary>
        /// Gets or sets the array of supported login flows.
        /// </summary>
        public LoginFlow[] SupportedLoginFlows
        {
            // Validate replaces a null value with an array holding only LoginFlow.Default.
            get;
            set; 
        }

        /// <summary>
        /// Gets or sets a Value specifying the enforced login flow.
        /// </summary>
        public LoginFlow? EnforcedLoginFlow
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether a message should be shown if single sign-on failed because session
        /// expired.
        /// </summary>
        public bool ShowMessageIfSingleSignOnFailedBecauseSessionExpired
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value specifying whether a message should be shown if single sign-on failed because session
        /// not found.
        /// </summary>
        public bool ShowMessageIfSingleSignOnFailedBecauseSessionNotFound
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the title of the message which should be shown if single sign-on
        /// failed because session expired.
        /// </summary>
        public string SingleSignOnFailedBecauseSessionExpiredMessageTitle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the text of the message which should be shown if single sign-on
        /// failed because session expired.
        /// </summary>
        public string SingleSignOnFailedBecauseSessionExpiredMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the title of the message which should be shown if single sign on
        /// failed because session not found.
        /// </summary>
        public string SingleSignOnFailedBecauseSessionNotFoundMessageTitle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the text of the message which should be shown if single sign on
        /// failed because session not found.
        /// </summary>
        public string SingleSignOnFailedBecauseSessionNotFoundMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Validates if the data of the <see cref="WebPortalConfig"/>
        /// instance are valid.
        /// </summary>
        public void Validate()
        {
            // Validate both checks and fills in. It throws WebPortalClientConfigurationException,
            // without an inner exception, at the first rule that fails, and it replaces some null
            // members with defaults. The checks run in order, so defaults set before a later check
            // fails stay on the instance.
            if (WebPortalBaseUri == null)
            {
                throw new WebPortalClientConfigurationException("WebPortalBaseUri cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(ClientId))
            {
                throw new WebPortalClientConfigurationException("ClientId cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(ClientVersion))
            {
                throw new WebPortalClientConfigurationException("ClientVersion cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(DataStorePath))
            {
                throw new WebPortalClientConfigurationException("DataStorePath cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(ApplicationTitle))
            {
                throw new WebPortalClientConfigurationException("ApplicationTitle cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(ApplicationName))
            {
                throw new WebPortalClientConfigurationException("ApplicationName cannot be empty or null.", null);
            }
            if (string.IsNullOrWhiteSpace(ApplicationProductName))
            {
                throw new WebPortalClientConfigurationException("ApplicationProductName cannot be empty or null.", null);
            }
            if (ApplicationVersion == null)
            {
                throw new WebPortalClientConfigurationException("ApplicationVersion cannot be null.", null);
            }
            // Unlike the checks above, these use IsNullOrEmpty, so a value made only of whitespace
            // passes.
            if (string.IsNullOrEmpty(VendorProductName))
            {
                throw new WebPortalClientConfigurationException("VendorProductName cannot be empty or null.", null);
            }
            if (string.IsNullOrEmpty(VendorProductVersion))
            {
                throw new WebPortalClientConfigurationException("VendorProductVersion cannot be empty or null.", null);
            }
            // Zero days passes; only negative values are rejected.
            if (SuggestLoginAfterNumberOfDays < 0)
            {
                throw new WebPortalClientConfigurationException("SuggestLoginAfterNumberOfDays must be greater or equal to zero.", null);
            }
            if (BrowserConfig == null)
            {
                throw new WebPortalClientConfigurationException("BrowserConfig cannot be null.", null);
            }
            if (WebPortalApiClientConfig == null)
            {
                throw new WebPortalClientConfigurationException("WebPortalApiClientConfig cannot be null.", null);
            }
            if (SessionKeyProvider == null)
            {
                throw new WebPortalClientConfigurationException("SessionKeyProvider cannot be null.", null);
            }
            if (LicenseKeyProvider == null)
            {
                throw new WebPortalClientConfigurationException("LicenseKeyProvider cannot be null.", null);
            }
            // Zero is accepted for all three session timer values; only negative values are
            // rejected.
            if (SessionTimerInitialDueTime < 0)
            {
                throw new WebPortalClientConfigurationException("SessionTimerInitialDueTime cannot be less than zero seconds.", null);
            }
            if (SessionTimerDefaultDueTime < 0)
            {
                throw new WebPortalClientConfigurationException("SessionTimerDefaultDueTime cannot be less than zero seconds.", null);
            }
            if (SessionTimerDueTimeAfterAccountLoginStateChanged < 0)
            {
                throw new WebPortalClientConfigurationException("SessionTimerDueTimeAfterAccountLoginStateChanged cannot be less than zero seconds.", null);
            }
            // These also use IsNullOrEmpty, so names and paths made only of whitespace pass.
            if (string.IsNullOrEmpty(ApplicationSettingsProviderName))
            {
                throw new WebPortalClientConfigurationException("ApplicationSettingsProviderName cannot be empty or null.", null);
            }
            if (string.IsNullOrEmpty(ApplicationUserSettingsFilePath))
            {
                throw new WebPortalClientConfigurationException("ApplicationUserSettingsFilePath cannot be empty or null.", null);
            }
            if (string.IsNullOrEmpty(ApplicationUserSettingsDirectory))
            {
                throw new WebPortalClientConfigurationException("ApplicationUserSettingsDirectory cannot be empty or null.", null);
            }
            // A null parameter set becomes an empty dictionary, so readers can enumerate it
            // without a null check. A supplied empty dictionary is kept as it is.
            if (LoginQueryParameters == null)
            {
                LoginQueryParameters = new Dictionary<string, string>();
            }
            // The three license rules apply only while the module is enabled. Otherwise a null
            // handler and any due time or interval are accepted. LicenseKeyProvider above is
            // required either way.
            if (IsSoftwareLicenseModuleEnabled && LicenseTokenValidationHandler == null)
            {
                throw new WebPortalClientConfigurationException("LicenseTokenValidationHandler cannot be null.", null);
            }
            if (IsSoftwareLicenseModuleEnabled && LicenseEvaluationDueTime < 0)
            {
                throw new WebPortalClientConfigurationException("LicenseEvaluationDueTime cannot be less than zero seconds.", null);
            }
            // The interval must be at least one second. For the due time, zero is allowed.
            if (IsSoftwareLicenseModuleEnabled && LicenseEvaluationInterval <= 0)
            {
                throw new WebPortalClientConfigurationException("LicenseEvaluationInterval cannot be less than or equal to zero seconds.", null);
            }
            // A null value becomes a new instance carrying that type's own defaults.
            if (AccountSettings == null)
            {
                AccountSettings = new AccountSettingsConfiguration();
            }
            // Only null is replaced, with an array holding just LoginFlow.Default. An empty array
            // is kept, and then no flow can be enforced. This has to run before the enforced-flow
            // check below, which reads the array.
            if (SupportedLoginFlows == null)
            {
                SupportedLoginFlows = new[]
                {
                    LoginFlow.Default
                };
            }
            // If no supported flows were given, only LoginFlow.Default can be enforced, because
            // the array filled in above holds nothing else.
            if (EnforcedLoginFlow != null)
            {
                if (!Array.Exists(SupportedLoginFlows, item => item == EnforcedLoginFlow.Value))
                {
                    throw new WebPortalClientConfigurationException($"Login flow {EnforcedLoginFlow.Value} cannot be enforced, because the login flow is not supported.", null);
                }
            }
            // Both the title and the text are required only when the matching flag is set. With
            // the flag off, either may be null or empty.
            if (ShowMessageIfSingleSignOnFailedBecauseSessionExpired && string.IsNullOrEmpty(SingleSignOnFailedBecauseSessionExpiredMessage))
            {
                throw new WebPortalClientConfigurationException("SingleSignOnFailedBecauseSessionExpiredMessage cannot be empty or null.", null);
            }
            if (ShowMessageIfSingleSignOnFailedBecauseSessionExpired && string.IsNullOrEmpty(SingleSignOnFailedBecauseSessionExpiredMessageTitle))
            {
                throw new WebPortalClientConfigurationException("SingleSignOnFailedBecauseSessionExpiredMessageTitle cannot be empty or null.", null);
            }
            if (ShowMessageIfSingleSignOnFailedBecauseSessionNotFound && string.IsNullOrEmpty(SingleSignOnFailedBecauseSessionNotFoundMessage))
            {
                throw new WebPortalClientConfigurationException("SingleSignOnFailedBecauseSessionNotFoundMessage cannot be empty or null.", null);
            }
            if (ShowMessageIfSingleSignOnFailedBecauseSessionNotFound && string.IsNullOrEmpty(SingleSignOnFailedBecauseSessionNotFoundMessageTitle))
            {
                throw new WebPortalClientConfigurationException("SingleSignOnFailedBecauseSessionNotFoundMessageTitle cannot be empty or null.", null);
            }
            // A null delegate is replaced with one that returns an empty string, so callers can
            // invoke it without a null check.
            if (GetLicenseCheckData == null)
            {
                GetLicenseCheckData = () => "";
            }

            // Nested validation runs last, once the null checks above have made sure both objects
            // are set. Exceptions they throw pass out of this method unchanged.
            BrowserConfig.Validate();
            WebPortalApiClientConfig.Validate();
        }

        /// <summary>
        /// Returns the path of the depending on the specified environment.
        /// </summary>
        /// <param name="environment">The environment for which the storage path should be retrieved for.</param>
        public static string GetDefaultStoragePath(WebPortalEnvironment environment)
        {
            // Each environment gets its own folder under the roaming ApplicationData folder, so
            // the stores of different environments do not share a path. Production and any enum
            // value not listed fall through to the same default folder.
            switch (environment)
            {
                case WebPortalEnvironment.Staging:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-STG");
                case WebPortalEnvironment.StagingPPR:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-PPR");
                case WebPortalEnvironment.QAS:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-QAS");
                case WebPortalEnvironment.Development:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-DEV");
                case WebPortalEnvironment.Local:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor-LOCAL");
                case WebPortalEnvironment.Production:
                default:
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welnodor", "my.welnodor");
            }
        }

        /// <summary>
        /// Returns the web portal base URL depending on the specified environment.
        /// </summary>
        /// <param name="environment">The <see cref="WebPortalEnvironment"/> for which the base URL should be returned.</param>
        public static Uri GetWebPortalBaseUrl(WebPortalEnvironment environment)
        {
            // Production and any enum value not listed return the default address. Local is the
            // only case that uses plain HTTP on the local machine.
            switch (environment)
            {
                case WebPortalEnvironment.Staging:
                    return new Uri("https://my-staging.webportal.example");
                case WebPortalEnvironment.StagingPPR:
                    return new Uri("https://my-ppr.webportal.example");
                case WebPortalEnvironment.QAS:
                    return new Uri("https://my-qas.webportal.example");
                case WebPortalEnvironment.Development:
                    return new Uri("https://my-dev.webportal.example");
                case WebPortalEnvironment.Local:
                    return new Uri("http://localhost:3000");
                case WebPortalEnvironment.Production:
                default:
                    return new Uri("https://my.webportal.example");
            }
        }

        /// <summary>
        /// Returns the web portal application id `application` 
        /// depending on the specified environment.
        /// </summary>
        /// <param name="environment">The environment for which the <see cref="WebPortalConfig.ClientId"/> should be returned.</param>
        public static string GetWebPortalApplicationId(WebPortalEnvironment environment)
        {
            // QAS, Development and Local return the same id. Production and any enum value not
            // listed share the default.
            switch (environment)
            {
                case WebPortalEnvironment.Staging:
                    return "<staging-application-id>";
                case WebPortalEnvironment.StagingPPR:
                    return "<ppr-application-id>";
                case WebPortalEnvironment.QAS:
                    return "<internal-application-id>";
                case WebPortalEnvironment.Development:
                    return "<internal-application-id>";
                case WebPortalEnvironment.Local:
                    return "<internal-application-id>";
                case WebPortalEnvironment.Production: 
                default:
                    return "<production-application-id>";
            }
        }

        /// <summary>
        /// Returns the Web Portal API discovery URL dependig on the specified environment.
        /// </summary>
        /// <param name="environment">The environment from which the discovery url should be returned.</param>
        /// <returns>The discovery URL.</returns>
        public static Uri GetWebPortalApiDiscoveryUrl(WebPortalEnvironment environment)
        {
            // Every address ends in the links path. Local uses plain HTTP on the local machine, on
            // a different port from the Local address returned by GetWebPortalBaseUrl.
            switch (environment)
            {
                case WebPortalEnvironment.Staging:
                    return new Uri("https://portal-api-staging.webportal.example/links");
                case WebPortalEnvironment.StagingPPR:
                    return new Uri("https://portal-api-ppr.webportal.example/links");
                case WebPortalEnvironment.QAS:
                    return new Uri("https://portal-api-qas.webportal.example/links");
                case WebPortalEnvironment.Development:
                    return new Uri("https://portal-api-dev.webportal.example/links");
                case WebPortalEnvironment.Local:
                    return new Uri("http://localhost:4000/links");
                case WebPortalEnvironment.Production:
                default:
                    return new Uri("https://portal-api.webportal.example/links");
            }
        }
    }
}
