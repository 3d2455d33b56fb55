/*
 * Describes the settings the web-portal client reads: environment and base URI, client identity,
 * the local data store, application and vendor details, session and license timers, browser and
 * account settings, API client configurations, key providers, login flows, and single sign-on
 * failure messages. Only EnforceValidRefreshTokenForCloudConnectionMode has a setter, so it alone
 * can be changed through this interface. Validate is the member for checking the values as a
 * whole.
 */
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Services;
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient
{
    public interface IWebPortalConfig
    {
        WebPortalEnvironment WebPortalEnvironment { get; }
        Uri WebPortalBaseUri { get; }
        WebPortalClientFlags WebPortalClientFlags { get; }
        string ClientId { get; }
        string ClientVersion { get; }

        string DataStorePath { get; }
        bool ResetDatabase { get; }

        string ApplicationTitle { get; }
        string ApplicationName { get; }
        string ApplicationProductName { get; }
        Version ApplicationVersion { get; }
        string ApplicationBranch { get; }
        int ApplicationCID { get; }
        string VendorProductName { get; }
        string VendorProductVersion { get; }

        public int EngineBuild { get; }

        string ApplicationSettingsProviderName { get; }
        string ApplicationUserSettingsFilePath { get; }
        string ApplicationUserSettingsDirectory { get; }
        bool SuggestLoginAfterRefreshFails { get; }
        int SuggestLoginAfterNumberOfDays { get; }

        /// <summary>
        /// Wait timeouts for the access synchronizer's legacy wait handle and for disposing the
        /// command queue.
        /// </summary>
        int AccessSynchronizerLegacyWaitHandleTimeout { get; }
        int CommandQueueDisposalTimeout { get; }

        /// <summary>
        /// Session timer settings: the first due time, the regular due time, whether passive
        /// accounts are refreshed too, and the due time after an account's login state changes,
        /// declared just below.
        /// </summary>
        int SessionTimerInitialDueTime { get; }
        int SessionTimerDefaultDueTime { get; }
        bool SessionTimerRefreshesPassiveAccounts { get; }

        /// <summary>
        /// The only property here with a setter. IDefaultLoginOptions offers the same option per
        /// login as a nullable value.
        /// </summary>
        bool EnforceValidRefreshTokenForCloudConnectionMode { get; set; }
        int SessionTimerDueTimeAfterAccountLoginStateChanged { get; }

        IReadOnlyDictionary<string, string> LoginQueryParameters { get; }
        BrowserConfig BrowserConfig { get; }
        AccountSettingsConfiguration AccountSettings { get; }
        bool ApplyAccountSettingsBasedOnSessionType { get; }

        WebPortalApiClientConfig WebPortalApiClientConfig { get; }
        LicenseServerApiClientConfig LicenseServerApiClientConfig { get; }

        /// <summary>
        /// Separate key providers for session data and license data, each supplying the public keys
        /// and AppInfoMessageKey defined by IKeyProvider.
        /// </summary>
        IKeyProvider SessionKeyProvider { get; }
        IKeyProvider LicenseKeyProvider { get; }

        bool IsSoftwareLicenseModuleEnabled { get; }
        SoftwareLicenseServerEnvironment LicenseServerEnvironment { get; }
        /// <summary>
        /// LicenseTokenValidationHandler takes a token string and returns an int result code.
        /// GetLicenseCheckData is a function that produces a string each time it is called.
        /// </summary>
        LicenseTokenValidationHandler LicenseTokenValidationHandler { get; }
        Func<string> GetLicenseCheckData { get; }

        int LicenseEvaluationDueTime { get; }
        int LicenseEvaluationInterval { get; }
        bool DisableBrowserCertificateChecksForLocalEnvironment { get; }

        /// <summary>
        /// SupportedLoginFlows lists the allowed flows, while a non-null EnforcedLoginFlow names a
        /// single one.
        /// </summary>
        LoginFlow[] SupportedLoginFlows { get; }
        LoginFlow? EnforcedLoginFlow { get; }

        /// <summary>
        /// Each single sign-on failure reason, an expired session or a missing session, has its own
        /// show flag, title and message.
        /// </summary>
        bool ShowMessageIfSingleSignOnFailedBecauseSessionExpired { get; }
        bool ShowMessageIfSingleSignOnFailedBecauseSessionNotFound { get; }

        string SingleSignOnFailedBecauseSessionExpiredMessageTitle { get; }
        string SingleSignOnFailedBecauseSessionExpiredMessage { get; }

        string SingleSignOnFailedBecauseSessionNotFoundMessageTitle { get; }
        string SingleSignOnFailedBecauseSessionNotFoundMessage { get; }

        void Validate();
    }
}
