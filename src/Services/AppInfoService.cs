/*
 * Keeps the WebPortal informed of the client's app-level information, resending it when network
 * addresses change. A network address change arms a one-shot timer. Its callback collects fresh
 * network information into the shared app-info object, then calls the same submit path callers use
 * through UpdateAppInfoAsync. That path needs an active account, gets a request context via
 * SessionService, serialises the app info and sends it. It remembers a SHA-1 hash of the last
 * successfully sent payload so callers can skip unchanged resends. Failures become false results,
 * logs, session events and ClientError notifications instead of exceptions, and Dispose stops the
 * timer and unsubscribes from the network event.
 */
using welnodor.Maintenance;

using DentalConfig;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Newtonsoft.Json;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable ArrangeAccessorOwnerBody
// ReSharper disable ClassTooBig
// ReSharper disable UnusedType.Global
namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Handles App Info processing to support client app level information, such as the client's network information.
    /// </summary>
    internal sealed class AppInfoService : IDisposable
    {
        private readonly ILogger _logger;
        private readonly WebPortalAppInfo _appInfo;
        private readonly IWebPortalConfig _config;
        private readonly ApiResourcesRepository _apiResourcesRepository;
        private readonly AccountRepository _accountRepository;
        private readonly WebPortalApiClient _apiClient;
        private readonly SessionService _sessionService;
        /// <summary>
        /// One-shot timer that drives OnUpdateAppInfo. It is created disarmed and armed only
        /// through ScheduleUpdateAppInfoTimer, so each Change call pushes the single pending
        /// callback later rather than queuing another.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Hex SHA-1 of the app-info JSON from the last successful submission. It is null until the
        /// first success and is left unchanged by failed sends, so the next hash-compared call
        /// still sends.
        /// </summary>
        private string? _lastAppInfoHash;
        /// <summary>
        /// Tri-state dispose marker: null means live, false means Dispose is running, and true
        /// means it has finished. Any non-null value makes later Dispose calls return at once.
        /// </summary>
        private bool? _disposedOrDisposing;

        // Retry mechanism when obtaining the network information fails

        private const int UpdateAppInfoMaxRetries = 3;
        /// <summary>
        /// Counts down across failed network-info reads. With a maximum of 3, the callback runs at
        /// most 4 times in a row (attempt 1 of 4 through 4 of 4) before giving up, and it is reset
        /// whenever the read succeeds.
        /// </summary>
        private int _updateAppInfoRetriesLeft = UpdateAppInfoMaxRetries;

        /// <summary>
        /// Instantiates the service.
        /// </summary>
        public AppInfoService(ILogger logger,
            WebPortalAppInfo appInfo,
            IWebPortalConfig config,
            IRepositoryProvider provider,
            WebPortalApiClient apiClient,
            SessionService sessionService)
        {
            // The provider is checked separately because only its two repositories are stored, not
            // the provider itself.
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _apiResourcesRepository = provider.ApiResourcesRepository;
            _accountRepository = provider.AccountRepository;
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            // An infinite due time and period create the timer without starting it; nothing fires
            // until a network change or a retry calls Change.
            _timer = new Timer(OnUpdateAppInfo, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // This static event keeps a reference to this instance until Dispose unsubscribes it.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        /// <summary>
        /// Raised when an error occurred in the client. Most errors are related to background activities.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs>? ClientError;

        /// <summary>
        /// Occurs after an updated AppInfo has been successfully submitted to the WebPortal.
        /// </summary>
        public event EventHandler? AppInfoUpdateAfterNetworkChangeSucceeded;

        /// <summary>
        /// Occurs after an updated AppInfo has failed to be submitted to the WebPortal.
        /// </summary>
        public event EventHandler? AppInfoUpdateAfterNetworkChangeFailed;

        /// <summary>
        /// Gets a list of the latest available API resources.
        /// </summary>
        public ApiResources GetApiResources(ApiVersion apiVersion)
        {
            return _apiResourcesRepository.Get(apiVersion);
        }

        /// <summary>
        /// Submits the current app-info to the WebPortal.
        /// </summary>
        public async Task<bool> UpdateAppInfoAsync(bool compareAppInfoHash, string reason,
            TimeSpan? requestTimeout = default)
        {
            return await UpdateAppInfoInternalAsync(compareAppInfoHash, reason, requestTimeout);
        }

        private async Task<bool> UpdateAppInfoInternalAsync(bool compareAppInfoHash, string reason,
            TimeSpan? requestTimeout = default)
        {
            ErrorReporting
                .AddSessionEvent($"WebPortalClient.AppInfoService.UpdateAppInfoAsync (Reason={reason}, CompareAppInfoHash={compareAppInfoHash})");

            Account account;
            WebPortalRequestContext context;
            try
            {
                // Without an active account nothing is sent and the caller gets false, with no
                // ClientError raised.
                if (!_accountRepository.TryGetActiveAccount(out account, true))
                {
                    _logger.Warn("Update app-info was skipped. Active account required.");
                    ErrorReporting.AddSessionEvent("WebPortalClient.AppInfoService.UpdateAppInfoAsync Skipped");
                    return false;
                }

                // Exceptions from the session checks and refresh in GetRequestContextAsync land in
                // the catch below, so a missing session or an unrefreshable token yields false
                // instead of propagating.
                context = await GetRequestContextAsync(account, requestTimeout);
            }
            catch (Exception exception)
            {
                _logger.Warn($"Update app-info was aborted. Unable to get valid access token. {exception}");
                ErrorReporting.AddSessionEvent("WebPortalClient.AppInfoService.UpdateAppInfoAsync Aborted");
                return false;
            }

            var userIdHash = account.UserIdHash;
            try
            {
                // Building the request reads the config's login query parameters. int.Parse throws
                // on a non-numeric applicationCID, and any such exception is reported as a
                // critical ClientError below.
                var request = CreateAppInfoRequest();
                var appInfoJson = JsonConvert.SerializeObject(request.AppInfo);
                // Only the serialised AppInfo envelope is hashed, so the client and application
                // version fields of the request play no part in the comparison.
                var appInfoHash = Utils.SHA1Hex(appInfoJson);
                if (compareAppInfoHash)
                {
                    // When comparison is on, an unchanged payload counts as success without a
                    // network call. With no earlier success the stored hash is null, so the
                    // request is always sent.
                    if (!String.IsNullOrEmpty(_lastAppInfoHash) && _lastAppInfoHash.Equals(appInfoHash))
                    {
                        // nothing to do
                        return true;
                    }
                }

                _logger.Debug($"Sending app-info request (AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session!.Id}, SessionUUID={account.Session.SessionUuid})");
                var reply = await _apiClient.UpdateAppInfo(request, context);

                if (reply.IsSuccess())
                {
                    _logger.Debug($"Update app-info request succeeded (AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session.Id}, SessionUUID={account.Session.SessionUuid}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.AppInfoService.UpdateAppInfoAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session.Id}, SessionUUID={account.Session.SessionUuid}, RequestId={reply.RequestId})");
                }
                else
                {
                    // A non-success reply is reported as a non-critical ClientError carrying the
                    // server message, unlike thrown exceptions below, which are reported as
                    // critical.
                    var errorMessage = reply.GetFormattedErrorMessage(true, null);
                    _logger.Warn($"Update app-info request failed (AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session.Id}, SessionUUID={account.Session.SessionUuid}, RequestId={reply.RequestId}). {errorMessage}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAppInfoService_SendAppInfo");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.AppInfoService.UpdateAppInfoAsync Failed(AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session.Id}, SessionUUID={account.Session.SessionUuid}, RequestId={reply.RequestId})");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(
                        isCritical: false,
                        "Failed to update app info.",
                        new FailedRequestException(errorMessage),
                        reply.ErrorReportingAdditionalMessage,
                        account.UserId));
                    return false;
                }

                _lastAppInfoHash = appInfoHash; // Update the last sent app info hash if the call was successful
            }
            catch (Exception exception)
            {
                _logger.Error($"Update app-info failed with exception (AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session!.Id}, SessionUUID={account.Session?.SessionUuid}). {exception}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAppInfoService_UpdateAppInfo");
                ErrorReporting.AddSessionEvent($"WebPortalClient.AppInfoService.UpdateAppInfoAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, SessionId={account.Session.Id}, SessionUUID={account.Session.SessionUuid})");
                ClientError?.Invoke(this, new ClientErrorEventArgs(
                    isCritical: true,
                    "Failed to update app info. " + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception),
                    exception,
                    "WebPortalClient.AppInfoService.UpdateAppInfoAsync",
                    account.UserId));
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (_disposedOrDisposing != null)
            {
                return;
            }

            _disposedOrDisposing = false;

            // The timer is disposed before unsubscribing. A network change arriving in between
            // reaches ScheduleUpdateAppInfoTimer, which ignores the resulting
            // ObjectDisposedException.
            _timer.Dispose();
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

            _disposedOrDisposing = true;
        }

        private AppInfoRequest CreateAppInfoRequest()
        {
            return new AppInfoRequest
            {
                ClientVersion = _config.ClientVersion,
                ApplicationCID = int.Parse(_config.LoginQueryParameters["applicationCID"]),
                ApplicationType = _config.LoginQueryParameters["applicationType"],
                ApplicationVersion = _config.LoginQueryParameters["applicationVersion"],
                AppInfo = MessageEnvelope.Create(_appInfo)
            };
        }

        #region Handle Network Change

        /// <summary>
        /// Each event restarts the 2.5 s countdown, so a burst of changes ends in one submission
        /// 2.5 s after the last event.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // the event can be triggered multiple times subsequently, so use the longer delay to reduce friction with
            // randomly failing HTTPS requests
            ScheduleUpdateAppInfoTimer(dueTime: TimeSpan.FromMilliseconds(value: 2500));
        }

        private void ScheduleUpdateAppInfoTimer(TimeSpan dueTime)
        {
            try
            {
                // Replacing the due time keeps at most one callback pending. An
                // ObjectDisposedException after Dispose is swallowed, so late events and retries
                // become no-ops.
                _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs on a timer thread as async void, so an escaping exception would not reach any
        /// caller; hence the catch-all below.
        /// </summary>
        private async void OnUpdateAppInfo(object? state)
        {
            try
            {
                // The attempt number is derived from the retries left: with 3 left it is 1 of 4,
                // and with 0 left it is 4 of 4.
                _logger.Trace($"Detected a network address change. Trying to update and resubmit AppInfo. (Attempt {UpdateAppInfoMaxRetries + 1 - _updateAppInfoRetriesLeft} of {UpdateAppInfoMaxRetries + 1})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.AppInfoService.OnUpdateAppInfo NetworkAddressChangeDetected (Attempt={UpdateAppInfoMaxRetries + 1 - _updateAppInfoRetriesLeft}, MaxRetries={UpdateAppInfoMaxRetries + 1})");

                // On success the retry budget is refilled and the new network information is
                // written into the shared app info before submitting, so the submission carries
                // it.
                if (LicenseCheckNetInfo.TryCreate(out var networkInfos, out var networkInfosException))
                {
                    _updateAppInfoRetriesLeft = UpdateAppInfoMaxRetries;
                    _appInfo.NetworkInfos = networkInfos;

                    // Hash comparison is off, so the submission is sent even if the payload looks
                    // unchanged. A false result here is not retried and falls through to the
                    // failed event.
                    if (await UpdateAppInfoAsync(compareAppInfoHash: false, reason: "NetworkAddressChanged"))
                    {
                        _logger.Info("Successfully submitted AppInfo.");
                        AppInfoUpdateAfterNetworkChangeSucceeded?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
                else
                {
                    var retryDelay = TimeSpan.FromSeconds(10);
                    var networkInfosExceptionMessage = networkInfosException != null ? $"(Exception = {networkInfosException.Message}, HResult = 0x{networkInfosException.HResult:X})" : string.Empty;

                    _logger.Warn("An error occurred while obtaining the updated network information. " + networkInfosExceptionMessage);
                    ErrorReporting.AddSessionEvent("WebPortalClient.AppInfoService.OnUpdateAppInfo UpdateNetworkInformationFailed (" + networkInfosExceptionMessage + ")");

                    // Example: the first failure with 3 left drops the count to 2 and rearms the
                    // timer for 10 s. After the fourth failure the count is 0 and the failed event
                    // is raised.
                    if (_updateAppInfoRetriesLeft > 0)
                    {
                        --_updateAppInfoRetriesLeft;

                        _logger.Info($"Another attempt to update the AppInfo will be made in {retryDelay.TotalSeconds:0} seconds.");
                        ScheduleUpdateAppInfoTimer(retryDelay);
                        return;
                    }

                    _logger.Info("No more attempts to update the AppInfo will be made.");
                }
            }
            catch (Exception exception)
            {
                // Exceptions, including ones thrown by success-event handlers, also end in the
                // failed event.
                _logger.Warn($"Failed to submit AppInfo. Retrying when running the session timer again. {exception}");
            }

            // Reached for a failed submission, exhausted retries or an exception, but not while a
            // retry is still scheduled.
            AppInfoUpdateAfterNetworkChangeFailed?.Invoke(this, EventArgs.Empty);
        }
        
        #endregion Handle Network Change

        #region GET RequestContext

        /// <summary>
        /// Fails fast with InvalidOperationException when there is no session, or when the access
        /// token has expired and the refresh token is known to be invalid. A null
        /// IsRefreshTokenInvalid is treated as still refreshable.
        /// </summary>
        private async Task<WebPortalRequestContext> GetRequestContextAsync(Account account, TimeSpan? requestTimeout = default)
        {
            if (!account.HasSession)
            {
                throw new InvalidOperationException($"The account doesn't have an active session (AccountId={account.Id}, UserId={account.UserIdHash})");
            }

            if (account.Session!.IsAccessTokenExpired())
            {
                if (account.Session.IsRefreshTokenInvalid ?? false)
                {
                    throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={account.Id}, UserId={account.UserIdHash})");
                }
            }

            // delegate to SessionService, including fallback option to acquire a new access token instead of
            // forcing all callers to perform this step
            var result = await _sessionService.RefreshSessionAsync(account.Session.Id, requestTimeout: requestTimeout);
            // RefreshSessionAsync is called whether or not the token has expired. The context is
            // built from the session id returned by the refresh rather than the account's stored
            // one.
            if (result.IsSuccess())
            {
                return _apiClient.ContextProvider.GetContext(result.Session.Id, true);
            }

            // A failed refresh rethrows the result's exception, which UpdateAppInfoInternalAsync
            // turns into false.
            throw result.Exception;
        }

        #endregion GET RequestContext
    }
}
