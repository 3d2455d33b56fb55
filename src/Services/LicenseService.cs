/*
 * Obtains and maintains software licenses for the active account: it chooses a license key, or
 * lets the user choose one, makes sure a current license token exists for it on this machine, and
 * keeps the local key store and the active-key record in step. RequestSoftwareLicenseAsync is the
 * main path. It checks login and system time, schedules the background LicenseEvaluationTask,
 * prunes expired keys and resolves a key through the local store, backend calls or a selection
 * dialog. It then upgrades and refreshes that key's token and saves it as active. Backend work
 * runs either as direct LicenseServerApiClient requests, authorized by a freshly refreshed
 * session, or as commands sent through the CommandDispatcher. Failures are wrapped in typed
 * exceptions that carry a login-required flag, and removals or active-key changes are reported
 * through events and the event log repository.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Models.Events;
using Welnodor.WebPortalClient.Services.UI;
using Welnodor.WebPortalClient.Time;
using DentalConfig;
using DentalConfig.Utils;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Holds no license data of its own: keys, contexts and active-key records live in repositories
    /// taken from the provider, and time checks use the server-corrected clock of the system time
    /// service. The one background task it owns is the LicenseEvaluationTask, which receives this
    /// instance and so calls back into it. Dispose stops that task, and afterwards
    /// ScheduleLicenseEvaluation reports failure.
    /// </summary>
    internal sealed class LicenseService : ILicenseService, IDisposable
    {
        /// <summary>
        /// Copied into every SoftwareLicenseCheckRequired and ActiveSoftwareLicenseKeyChanged event
        /// and log entry, so subscribers can tell which client raised them.
        /// </summary>
        private readonly long _clientId;
        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly WebPortalAppInfo _appInfo;
        private readonly LicenseServerApiClient _licenseServerApiClient;
        private readonly SessionService _sessionService;
        private readonly IDialogService _dialogService;
        private readonly ISystemTimeEvaluationService _systemTimeEvaluationService;
        private readonly AccountRepository _accountRepository;
        private readonly LicenseKeyRepository _licenseKeyRepository;
        private readonly LicenseContextRepository _licenseContextRepository;
        private readonly EventLogRepository _eventLogRepository;
        private readonly CommandDispatcher _commandDispatcher;
        /// <summary>
        /// Created once in the constructor and never replaced. Its ClientError and
        /// LicenseTokenUpdated events are forwarded to this service's own events, and Dispose
        /// disposes it.
        /// </summary>
        private readonly LicenseEvaluationTask _licenseEvaluation;
        /// <summary>
        /// Kept as an int rather than a bool because it is read and written only through
        /// Interlocked.CompareExchange. The value 1 means a request is in progress and 0 means
        /// idle.
        /// </summary>
        private int _isRequestSoftwareLicenseOperationRunning;
        /// <summary>
        /// Three states: null means live, false means Dispose has started, and true means Dispose
        /// has finished. IsDisposedOrDisposing treats both non-null states the same, so scheduling
        /// is refused as soon as disposal begins.
        /// </summary>
        private bool? _isDisposed = null;

        /// <summary>
        /// Creates a new instance of <see cref="LicenseService"/>
        /// </summary>
        /// <param name="clientId">
        /// Unique identifier of the client.
        /// </param>
        /// <param name="logger">
        /// Used to write log entries due to operations performed by the service. 
        /// Specify <see cref="Logger.Ignore"/> in order to disable logging.
        /// </param>
        /// <param name="config">
        /// The application configuration properties.
        /// </param>
        /// <param name="appInfo">
        /// Provides information about the application and the computer system.
        /// </param>
        /// <param name="licenseServerApiClient">
        /// The client that performs requests to the WebPortal.LicenseServer.
        /// </param>
        /// <param name="sessionService">
        /// Provides functionality of WebPortal.SessionServer calls.
        /// </param>
        /// <param name="dialogService">
        /// The service that is used to show dialogs, i.e. the select license key dialog.
        /// </param>
        /// <param name="systemTimeEvaluationService">
        /// The service that tracks and corrects the local system time.
        /// </param>
        /// <param name="provider">
        /// Provides data store repository instances.
        /// </param>
        /// <param name="commandDispatcher">
        /// Dispatches commands to their handlers.
        /// </param>
        public LicenseService(
            long clientId,
            ILogger logger,
            IWebPortalConfig config,
            WebPortalAppInfo appInfo,
            LicenseServerApiClient licenseServerApiClient,
            SessionService sessionService,
            IDialogService dialogService,
            ISystemTimeEvaluationService systemTimeEvaluationService,
            IRepositoryProvider provider,
            CommandDispatcher commandDispatcher)
        {
            // The provider is checked first because the four repository fields below are read from
            // it. The other dependencies are checked as each one is assigned.
            Verify.EnsureArgumentNotNull(provider, nameof(provider));
            _clientId = clientId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _licenseServerApiClient = licenseServerApiClient ?? throw new ArgumentNullException(nameof(licenseServerApiClient));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _systemTimeEvaluationService = systemTimeEvaluationService ?? throw new ArgumentNullException(nameof(systemTimeEvaluationService));
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            _accountRepository = provider.AccountRepository;
            _licenseKeyRepository = provider.LicenseKeyRepository;
            _licenseContextRepository = provider.LicenseContextRepository;
            _eventLogRepository = provider.EventLogRepository;

            // Both config values are whole seconds. For example, LicenseEvaluationDueTime 60 and
            // LicenseEvaluationInterval 300 give a first run after one minute and then a repeat
            // every five minutes. The task is only constructed here; it starts when
            // ScheduleLicenseEvaluation first runs.
            var dueTime = TimeSpan.FromSeconds(_config.LicenseEvaluationDueTime);
            var interval = TimeSpan.FromSeconds(_config.LicenseEvaluationInterval);
            // Passes this service into the task, which calls back into it. The task therefore
            // shares the same repositories, time service and command dispatcher as the request
            // path below.
            _licenseEvaluation = new LicenseEvaluationTask(clientId, logger, this, sessionService, provider, _systemTimeEvaluationService, commandDispatcher, dueTime, interval);
            // Subscribed once for the lifetime of the service. The handlers simply re-raise the
            // task's events with this service as the sender, so callers only need to subscribe
            // here.
            _licenseEvaluation.ClientError += OnClientError;
            _licenseEvaluation.LicenseTokenUpdated += OnLicenseTokenUpdated;
        }

        /// <summary>
        /// Returns whether the service is disposed.
        /// </summary>
        public bool IsDisposedOrDisposing => _isDisposed != null;

        /// <summary>
        /// Raised when an unexpected <see cref="Exception"/> occurred.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Raised when a software license check is required, i.e. the license token was invalid after an upgrade attempt.
        /// </summary>
        public event EventHandler<SoftwareLicenseCheckRequiredEventArgs> LicenseCheckRequired;

        /// <summary>
        /// Raised when a license token has been updated.
        /// </summary>
        public event EventHandler<SoftwareLicenseTokenUpdatedEventArgs> LicenseTokenUpdated;

        /// <summary>
        /// Raised when the active software license key for an account has been changed.
        /// </summary>
        public event EventHandler<ActiveSoftwareLicenseKeyChangedEventArgs> ActiveLicenseKeyChanged;

        /// <summary>
        /// Requests a software license for the account.
        /// </summary>
        /// <param name="context">
        /// The software license context.
        /// </param>
        /// <param name="options">
        /// Specifies the options for requesting a software license.
        /// </param>
        /// <param name="cancellationToken">
        /// The token to monitor for cancellation requests.
        /// </param>
        /// <returns>
        /// A <see cref="SoftwareLicenseResult"/>.
        /// </returns>
        public async Task<SoftwareLicenseResult> RequestSoftwareLicenseAsync(
            SoftwareLicenseContext context,
            SoftwareLicenseOptions options,
            CancellationToken cancellationToken)
        {
            // Awaits the internal method rather than returning its task directly. The retries
            // inside the internal method call back into this public entry point, so every attempt
            // passes through the same path.
            return await RequestSoftwareLicenseInternalAsync(context, options, cancellationToken);
        }

        /// <summary>
        /// Never throws for expected failures. Login problems, an invalid system time, missing
        /// keys, cancellation and wrapped errors all come back as fields on SoftwareLicenseResult;
        /// only a null argument throws. The steps run in a fixed order: login check, system time
        /// check, scheduling of the background evaluation, pruning of expired keys, key resolution,
        /// validity checks, token upgrade, token refresh and finally persistence of the active key.
        /// </summary>
        private async Task<SoftwareLicenseResult> RequestSoftwareLicenseInternalAsync(SoftwareLicenseContext context, SoftwareLicenseOptions options, CancellationToken cancellationToken)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Sets the running flag to 1 only if it is currently 0, so a second concurrent call
            // does not alter it. The finally block below puts it back to 0 on every exit path,
            // including the early returns.
            Interlocked.CompareExchange(ref _isRequestSoftwareLicenseOperationRunning, 1, 0);
            var result = new SoftwareLicenseResult();

            try
            {
                var account = _accountRepository.GetActiveAccount(true);
                // Asks for login in three cases: there is no active account, the account is not
                // logged in, or its session has an expired access token and a refresh token
                // flagged invalid. An unknown refresh-token state, which is null, counts as not
                // invalid, so that case goes on to attempt a refresh instead of requiring a login.
                if (account == null || !account.IsLoggedIn() || (account.HasSession && account.Session.IsAccessTokenExpired() && account.Session.IsRefreshTokenInvalid.GetValueOrDefault(false)))
                {
                    result.UserLoginRequired = true;
                    return result;
                }

                var userIdHash = account.UserIdHash;
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {context})");
                // The system time is checked here only when no evaluation task is already running
                // or scheduled, because a scheduled task is already keeping the clock correction
                // current. A valid result schedules that task. An invalid result ends the call
                // with SystemTimeEvaluationResult filled in and no exception set, and callers
                // treat that as a clock problem rather than a licensing one.
                if (!_systemTimeEvaluationService.IsEvaluationTaskRunningOrScheduledToRun)
                {
                    result.SystemTimeEvaluationResult = await _systemTimeEvaluationService.EvaluateSystemTimeAsync(cancellationToken);
                    if (result.SystemTimeEvaluationResult.IsValid)
                    {
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync ValidSystemTimeDetected(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {context}, {result.SystemTimeEvaluationResult})");
                        await _systemTimeEvaluationService.ScheduleSystemTimeEvaluationAsync();
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync InvalidSystemTimeDetected(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {context}, {result.SystemTimeEvaluationResult})");
                        return result;
                    }
                }

                // Returns true if the evaluation task was already running. It returns false only
                // when the service is disposing or the task failed to start. The exception thrown
                // here falls into the general catch below, which records it and raises a
                // non-critical ClientError.
                if (!ScheduleLicenseEvaluation())
                {
                    throw new InvalidOperationException("Failed to schedule the software license evaluation.");
                }

                var accountId = account.Id;
                // AccountId is set before key resolution, so even the NoElegibleLicenseKeysFound
                // outcome reports which account was checked.
                result.AccountId = accountId;
                // Prunes the local store first, so stale keys cannot be chosen as the suggested,
                // active or sole applicable key. Each removal can raise LicenseCheckRequired for
                // the active account.
                RemoveExpiredLicenseKeys(accountId);
                // May show the selection dialog, fetch keys from the backend or create or download
                // a token. A null return, or a key without a token, means the user closed the
                // dialog or no key could be settled.
                var licenseKey = await CreateOrGetLicenseKey(account, context, options, cancellationToken);
                if (licenseKey == null || !licenseKey.HasToken)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync NoElegibleLicenseKeysFound(AccountId={accountId}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {context})");
                    result.NoElegibleLicenseKeysFound = true;
                    return result;
                }

                // The key passed the expiry pruning above, but it can also come fresh from the
                // backend or the dialog. It is checked again here, and if expired it is removed
                // and the whole request starts over through the public entry point, with that key
                // gone from the local store.
                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync ExpiredLicenseOrLicenseKeyDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, ValidationResult={(int)licenseKey.Token.ValidationResult})");
                    RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey);
                    return await RequestSoftwareLicenseAsync(context, options, cancellationToken);
                }

                // Token is not null here because HasToken was checked above. A token that fails
                // validation is removed with the InvalidToken trigger and the request starts over,
                // just as for an expired key.
                if (licenseKey.Token.IsValid(true) == false)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync InvalidLicenseTokenDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, ValidationResult={(int)licenseKey.Token.ValidationResult})");
                    RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.InvalidToken);
                    return await RequestSoftwareLicenseAsync(context, options, cancellationToken);
                }

                // Upgrades only when the token reports that it should be upgraded for this
                // machine's identifier, and in that case the key returned by the command replaces
                // the current one. Any failure throws and is handled by the catch blocks at the
                // end of this method.
                licenseKey = await UpgradeLicenseTokenAsync(account, licenseKey, true, cancellationToken);
                // Passed to RefreshLicenseTokenAsync, which uses it for the ShouldRefresh check
                // and the refresh command. It is the span of validity the token is wanted to keep
                // after this call returns.
                var desiredValidTimeOfToken = TimeSpan.FromMinutes(4);
                var refreshLicenseTokenResult = await RefreshLicenseTokenAsync(account, licenseKey, desiredValidTimeOfToken, cancellationToken);
                // Four outcomes are handled. Success adopts the refreshed key. An expired license
                // or key is removed and the request is retried. Cancellation rethrows the stored
                // exception, and the cancellation catch below handles it when it is an
                // OperationCanceledException. Any other failure is logged and thrown as
                // RefreshLicenseTokenFailedException.
                if (refreshLicenseTokenResult.IsSuccess())
                {
                    licenseKey = refreshLicenseTokenResult.LicenseKey;
                }
                else if (refreshLicenseTokenResult.LicenseOrLicenseKeyExpired)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync ExpiredLicenseOrLicenseKeyDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, ValidationResult={(int)licenseKey.Token.ValidationResult})");
                    RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey);
                    return await RequestSoftwareLicenseAsync(context, options, cancellationToken);
                }
                else if (refreshLicenseTokenResult.IsCancelled)
                {
                    throw refreshLicenseTokenResult.Exception;
                }
                else
                {
                    // Uses the token's own expiry check, without the server-corrected time. The
                    // local key is removed only when its token has already expired. A token that
                    // is still usable stays cached even though this request fails.
                    var licenseKeyExpired = licenseKey.Token.IsExpired();
                    var userLoginRequired = refreshLicenseTokenResult.UserLoginRequired;
                    _logger.Warn($"Failed to refresh license token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, LicenseTokenExpired={licenseKeyExpired}, UserLoginRequired={userLoginRequired}). {refreshLicenseTokenResult.Exception}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync RefreshLicenseTokenFailed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, LicenseTokenExpired={licenseKeyExpired}, UserLoginRequired={userLoginRequired})");
                    if (licenseKeyExpired)
                    {
                        _logger.Warn($"Unable to refresh expired license token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, {context}, LicenseKey={licenseKey.Key}, IsLicenseTokenExpired={licenseKeyExpired}).");
                        RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredToken);
                    }

                    throw new RefreshLicenseTokenFailedException("Failed to refresh license token.", refreshLicenseTokenResult.ErrorReportingAdditionalMessage, userLoginRequired, refreshLicenseTokenResult.Exception);
                }

                // The key string and token JWT are copied into the result before the IsSuccess
                // check, so both are present in the result even if that check decides it is not a
                // success.
                result.LicenseKey = licenseKey.Key;
                result.LicenseToken = licenseKey.Token.Jwt;
                if (result.IsSuccess())
                {
                    // Persistence happens only after the full pipeline has succeeded. The context
                    // is stored, the key becomes the active one for that context with
                    // ActiveLicenseKeyChanged raised if it changed, and the license is flagged in
                    // the app info.
                    _licenseContextRepository.AddOrUpdate(result.AccountId, context);
                    AddOrUpdateActiveLicenseKey(result.AccountId, context, licenseKey, true);
                    _appInfo.AddOrUpdateLicense(licenseKey.Key, true);
                }
            }
            catch (OperationCanceledException e)
            {
                ErrorReporting.AddSessionEvent("WebPortalClient.LicenseService.RequestSoftwareLicenseAsync Cancelled");
                result.Exception = e;
            }
            catch (LicenseServiceException e)
            {
                // Searches the exception's inner chain for an InvalidSystemTimeException. A
                // backend rejection caused by a skewed clock is then reported like the early
                // system time check, through SystemTimeEvaluationResult, instead of as a licensing
                // error.
                var invalidSystemTimeException = e.FindInnerExceptionOfType<InvalidSystemTimeException>();
                if (invalidSystemTimeException != null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync FailedWithInvalidSystemTimeException({invalidSystemTimeException.SystemTimeEvaluationResult})");
                    result.SystemTimeEvaluationResult = invalidSystemTimeException.SystemTimeEvaluationResult;
                    // The measured skew is stored so later corrected times use it; the result's skew
                    // is trusted - system, the stored one system - trusted. The result is
                    // returned without an exception so callers handle it as a system-time problem.
                    _systemTimeEvaluationService.SetLastMeasuredClockSkew(-invalidSystemTimeException.SystemTimeEvaluationResult.ClockSkew!.Value);
                    return result;
                }

                // Copies the login flag and the extra error-reporting text from the wrapped
                // exception, so callers can tell a login prompt apart from an actual error.
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync FailedWithLicenseServiceException");
                result.Exception = e;
                result.UserLoginRequired = e.UserLoginRequired;
                result.ErrorReportingAdditionalMessage = e.ErrorReportingAdditionalMessage;
                // A login-required failure is an expected outcome, so ClientError is raised only
                // for other failures, and even then as a non-critical error.
                if (!result.UserLoginRequired)
                {
                    ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical: false, "Failed to retrieve software license.", e, e.ErrorReportingAdditionalMessage, string.Empty));
                }
            }
            catch (Exception e)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RequestSoftwareLicenseAsync FailedWithException");
                ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical: false, "Failed to retrieve software license.", e, "WebPortalClient.LicenseService.RequestSoftwareLicenseAsync", string.Empty));
                result.Exception = e;
            }
            finally
            {
                Interlocked.CompareExchange(ref _isRequestSoftwareLicenseOperationRunning, 0, 1);
            }

            return result;
        }

        /// <summary>
        /// Activates a software license key for an account.
        /// </summary>
        /// <param name="key">
        /// The software license key to be activated.
        /// </param>
        /// <param name="account">
        /// The account that owns the software license key.
        /// </param>
        /// <param name="requestTimeout">
        /// The time span to wait before the request is canceled. If 
        /// no value is specified, the value of <see cref="IWebPortalConfig.RequestTimeout"/> is used.
        /// </param>
        /// <param name="cancellationToken">
        /// The token to monitor for cancellation requests.
        /// </param>
        /// <returns>
        /// The <see cref="LicenseKey"/> that was activated.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="key"/> or <paramref name="account"/> is null.
        /// </exception>
        /// <exception cref="OperationCanceledException">
        /// Thrown when the operation was canceled.
        /// </exception>
        /// <exception cref="LicenseServiceException">
        /// Thrown when the operation failed, i.e. it could not be activated.
        /// </exception>
        public async Task<LicenseKey> ActivateSoftwareLicenseKeyAsync(string key, Account account, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return await ActivateSoftwareLicenseKeyInternalAsync(key, account, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// Returns the key converted from the server's reply, tied to the given account. The key is
        /// not stored or made active here. Every failure except cancellation is rethrown as
        /// ActivateLicenseKeyFailedException, with flags for login, unknown key, already activated
        /// and expiry.
        /// </summary>
        private async Task<LicenseKey> ActivateSoftwareLicenseKeyInternalAsync(string key, Account account, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            // An empty string is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            var userIdHash = account.UserIdHash;
            _logger.Debug($"Activate license key operation started (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Started(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
            RequestContext requestContext;
            // Getting an access token is a separate step so that its failures can be told apart.
            // Any error other than cancellation here means the session cannot authorize requests,
            // and it is reported with userLoginRequired set to true.
            try
            {
                requestContext = await GetRequestContextAsync(account, requestTimeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Activate license key operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Cancelled");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Activate license key operation was aborted. Unable to get valid access token (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync.RequestContext(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw new ActivateLicenseKeyFailedException($"Failed to activate license key {key}", "WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync.RequestContext", userLoginRequired: true, licenseKeyNotFound: false, licenseKeyAlreadyActivated: false, licenseOrLicenseKeyAlreadyExpired: false, e);
            }

            // These flags are declared outside the try so that the general catch below can still
            // read them. They are set from the reply's status code before the
            // FailedRequestException is thrown, and that catch wraps it together with them.
            var userLoginRequired = false;
            var licenseKeyNotFound = false;
            var licenseKeyAlreadyActivated = false;
            var licenseOrLicenseKeyAlreadyExpired = false;
            try
            {
                _logger.Debug($"Sending activate license key request (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                var reply = await _licenseServerApiClient.ActivateLicenseKeyAsync(key, requestContext, cancellationToken, requestTimeout);
                if (reply.IsSuccess())
                {
                    _logger.Debug($"Activate license key request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={reply.RequestId})");
                    var licenseKeyDto = reply.Content;
                    return licenseKeyDto.ConvertToLicenseKey(account.Id);
                }

                if (reply.IsCancelled)
                {
                    _logger.Debug("Activate license key request was cancelled");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Cancelled");
                    throw reply.Exception;
                }

                // Status codes map to flags: 401 means login required, 404 means the key is
                // unknown, 403 means it was already activated and 410 means the license or key has
                // expired. Any other failure status leaves all four flags false.
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized))
                {
                    userLoginRequired = true;
                }

                if (reply.HasStatusCode(HttpStatusCode.NotFound))
                {
                    licenseKeyNotFound = true;
                }

                if (reply.HasStatusCode(HttpStatusCode.Forbidden))
                {
                    licenseKeyAlreadyActivated = true;
                }

                if (reply.HasStatusCode(HttpStatusCode.Gone))
                {
                    licenseOrLicenseKeyAlreadyExpired = true;
                }

                _logger.Warn($"Activate license key request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired}, LicenseKeyNotFound={licenseKeyNotFound}, LicenseKeyAlreadyActivated={licenseKeyAlreadyActivated}, LicenseOrLicenseKeyAlreadyExpired={licenseOrLicenseKeyAlreadyExpired}). {reply.GetFormattedErrorMessage(true)}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Failed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired}, LicenseKeyNotFound={licenseKeyNotFound}, LicenseKeyAlreadyActivated={licenseKeyAlreadyActivated}, LicenseOrLicenseKeyAlreadyExpired={licenseOrLicenseKeyAlreadyExpired})");
                // Thrown inside the try, so the general catch below catches it at once and wraps
                // it as ActivateLicenseKeyFailedException carrying the flags set above.
                throw new FailedRequestException(reply.GetFormattedErrorMessage(true), reply.Exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Activate license key operation was cancelled");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync Cancelled");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to activate license key (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw new ActivateLicenseKeyFailedException($"Failed to activate license key {key}.", "WebPortalClient.LicenseService.ActivateSoftwareLicenseKeyAsync FailedWithException", userLoginRequired, licenseKeyNotFound, licenseKeyAlreadyActivated, licenseOrLicenseKeyAlreadyExpired, e);
            }
        }

        /// <summary>
        /// Fetches all available software license keys (active and unclaimed) for the account. 
        /// Only software license keys applicable for the given context are returned.
        /// </summary>
        /// <param name="account">
        /// The account for which software license keys are to be fetched.
        /// </param>
        /// <param name="context">
        /// The software license context the fetched software license keys must be applicable for.
        /// </param>
        /// <param name="requestTimeout">
        /// The time span to wait before the request is canceled. If 
        /// no value is specified, the value of <see cref="IWebPortalConfig.RequestTimeout"/> is used.
        /// </param>
        /// <param name="cancellationToken">
        /// The token to monitor for cancellation requests.
        /// </param>
        /// <returns>
        /// The fetched <see cref="LicenseKey"/> instances.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="account"/> is null.
        /// </exception>
        /// <exception cref="OperationCanceledException">
        /// Thrown when the operation was canceled.
        /// </exception>
        /// <exception cref="LicenseServiceException">
        /// Thrown when the operation failed, i.e. the license keys could not be fetched.
        /// </exception>
        public async Task<IReadOnlyList<LicenseKey>> FetchLicenseKeysAsync(Account account, SoftwareLicenseContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return await FetchLicenseKeysInternalAsync(account, context, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// Returns only the keys that convert successfully and are applicable to the context at the
        /// server-corrected current time. A null context is passed straight to IsApplicable, and
        /// what happens then depends on that method. A successful reply with no keys gives an empty
        /// list.
        /// </summary>
        private async Task<IReadOnlyList<LicenseKey>> FetchLicenseKeysInternalAsync(Account account, SoftwareLicenseContext context, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            var userIdHash = account.UserIdHash;
            RequestContext requestContext;
            try
            {
                requestContext = await GetRequestContextAsync(account, requestTimeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Fetch license keys operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Fetch license keys operation was aborted. Unable to get valid access token (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}). {e}");
                throw new FetchLicenseKeysFailedException("Failed to fetch license keys.", "WebPortalClient.LicenseService.FetchLicenseKeysAsync.RequestContext", userLoginRequired: true, e);
            }

            var userLoginRequired = false;
            try
            {
                // Starts as an empty array, but every path that is not a success throws before the
                // loop. The array is therefore only read after it has been replaced by the reply
                // content.
                var licenseKeysDto = new LicenseKeyDto[]{};
                var reply = await _licenseServerApiClient.GetLicenseKeysAsync(requestContext, cancellationToken, requestTimeout);
                if (reply.IsSuccess())
                {
                    _logger.Debug($"Fetch license keys request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseKeysAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    licenseKeysDto = reply.Content;
                }
                else
                {
                    if (reply.IsCancelled)
                    {
                        throw reply.Exception;
                    }
                    if (reply.HasStatusCode(HttpStatusCode.Unauthorized))
                    {
                        userLoginRequired = true;
                    }

                    _logger.Warn($"Fetch license keys request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired}). {reply.GetFormattedErrorMessage(true)}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseKeysAsync Failed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired})");
                    throw new FailedRequestException(reply.GetFormattedErrorMessage(true), reply.Exception);
                }

                var licenseKeys = new List<LicenseKey>();
                for (var index = 0; index < licenseKeysDto.Length; index++)
                {
                    var licenseKey = licenseKeysDto[index].ConvertToLicenseKey(account.Id);
                    // Keys whose conversion returns null are dropped silently, as are keys that
                    // are not applicable, so the result can be shorter than the server's list.
                    if (licenseKey != null && licenseKey.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                    {
                        licenseKeys.Add(licenseKey);
                    }
                }
                return licenseKeys;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Fetch license keys operation was cancelled (AccountId={account.Id})");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to fetch license keys. {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseKeysAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, UserLoginRequired={userLoginRequired})");
                throw new FetchLicenseKeysFailedException("Failed to fetch license keys.", "WebPortalClient.LicenseService.FetchLicenseKeysAsync", userLoginRequired, e);
            }
        }

        /// <summary>
        /// Returns whether a <see cref="RequestSoftwareLicenseAsync"/> operation is currently running.
        /// </summary>
        /// <returns>
        /// true if an operation is currently running, otherwise false.
        /// </returns>
        public bool IsRequestSoftwareLicenseOperationRunning()
        {
            // Works as an atomic read: it writes 0 only when the value is already 0, so the flag
            // is never changed. The comparison then checks whether the value returned was 1.
            return (Interlocked.CompareExchange(ref _isRequestSoftwareLicenseOperationRunning, 0, 0) == 1);
        }

        /// <summary>
        /// Removes a cached <see cref="LicenseKey"/>.
        /// </summary>
        /// <param name="licenseKey">
        /// The <see cref="LicenseKey"/> to remove.
        /// </param>
        /// <param name="trigger">
        /// Specifies the trigger why the license key is to be removed.
        /// </param>
        /// <returns>
        /// true is the key was removed, otherwise false
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="licenseKey"/> is null.
        /// </exception>
        public bool RemoveLicenseKey(LicenseKey licenseKey, RemoveSoftwareLicenseKeyTrigger trigger)
        {
            if (licenseKey == null)
            {
                throw new ArgumentNullException(nameof(licenseKey));
            }

            try
            {
                var isRemoved = _licenseKeyRepository.Delete(licenseKey.Id);
                if (isRemoved)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RemoveLicenseKey(AccountId={licenseKey.AccountId}, LicenseKey={licenseKey.Key}, Trigger={trigger})");
                    if (_accountRepository.TryGetActiveAccountId(out var activeAccountId) && activeAccountId.HasValue && activeAccountId.Value == licenseKey.AccountId && (trigger == RemoveSoftwareLicenseKeyTrigger.InvalidToken || trigger == RemoveSoftwareLicenseKeyTrigger.ExpiredToken || trigger == RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey))
                    {
                        // A key without a token is reported with an empty JWT and the NoTokenFound
                        // validation result.
                        var licenseToken = licenseKey.HasToken ? licenseKey.Token.Jwt : "";
                        var validationResult = licenseKey.HasToken ? licenseKey.Token.ValidationResult : LicenseTokenValidationResult.NoTokenFound;
                        SoftwareLicenseCheckRequiredTrigger checkRequiredTrigger;
                        // Conditions are tried in order: expired token time period, then expired
                        // license (reported or by date), then expired key (reported or by date),
                        // and otherwise an invalid token. For example, a NoTokenFound key whose
                        // license and key dates have not passed yields the InvalidToken trigger.
                        if (validationResult == LicenseTokenValidationResult.TokenTimePeriodExpired)
                        {
                            checkRequiredTrigger = SoftwareLicenseCheckRequiredTrigger.ExpiredToken;
                        }
                        else if (validationResult == LicenseTokenValidationResult.SoftwareLicenseExpired || licenseKey.IsLicenseExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                        {
                            checkRequiredTrigger = SoftwareLicenseCheckRequiredTrigger.ExpiredLicense;
                        }
                        else if (validationResult == LicenseTokenValidationResult.SoftwareLicenseKeyExpired || licenseKey.IsKeyExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                        {
                            checkRequiredTrigger = SoftwareLicenseCheckRequiredTrigger.ExpiredLicenseKey;
                        }
                        else
                        {
                            checkRequiredTrigger = SoftwareLicenseCheckRequiredTrigger.InvalidToken;
                        }

                        // The same arguments are raised to subscribers and written to the event
                        // log repository, so the check request is recorded even when nobody is
                        // subscribed.
                        LicenseCheckRequired?.Invoke(this, new SoftwareLicenseCheckRequiredEventArgs(_clientId, licenseKey.AccountId, licenseKey.Key, licenseToken, licenseKey.HasDynamicLicense, validationResult, checkRequiredTrigger));
                        _eventLogRepository.Add(new SoftwareLicenseCheckRequiredEvent(_clientId, licenseKey.AccountId, licenseKey.Key, licenseToken, licenseKey.HasDynamicLicense, validationResult, checkRequiredTrigger));
                    }
                }

                return isRemoved;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to remove license key (AccountId={licenseKey.AccountId}, LicenseKey={licenseKey.Key}, Trigger={trigger}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RemoveLicenseKey FailedWithException(AccountId={licenseKey.AccountId}, LicenseKey={licenseKey.Key}, Trigger={trigger})");
                throw;
            }
        }

        /// <summary>
        /// Removes all cached <see cref="LicenseKey"/> instances for the given account.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <returns>
        /// true if any license keys were removed, otherwise false.
        /// </returns>
        public bool RemoveLicenseKeysForAccount(long accountId)
        {
            // Unlike RemoveLicenseKey, this raises no LicenseCheckRequired events. It only logs
            // how many rows were deleted and returns whether that number was above zero.
            try
            {
                var deletedRowsAffected = _licenseKeyRepository.DeleteAllForAccount(accountId);
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RemoveLicenseKeysForAccount(AccountId={accountId}, LicenseKeysRemoved={deletedRowsAffected})");
                return deletedRowsAffected > 0;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to remove license keys for account (AccountId={accountId}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RemoveLicenseKeysForAccount FailedWithException(AccountId={accountId})");
                throw;
            }
        }

        /// <summary>
        /// Returns all <see cref="LicenseKey"/> instances for a given account from the local store.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <returns>
        /// The <see cref="LicenseKey"/> instances found in the store. If found no license key, an empty collection will be returned.
        /// </returns>
        public IReadOnlyList<LicenseKey> GetAllLicenseKeysForAccount(long accountId)
        {
            // Checks that the account exists in the local store first. An unknown account id gives
            // a new empty list rather than a repository query.
            var account = _accountRepository.Get(accountId, false);
            if (account == null)
            {
                return new List<LicenseKey>();
            }
            return _licenseKeyRepository.FindAllByAccount(account.Id);
        }

        /// <summary>
        /// Returns the applicable <see cref="LicenseKey"/> instances for an account based on a given <see cref="SoftwareLicenseContext"/>.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <param name="context">
        /// Describes the context the found <see cref="LicenseKey"/> instances should be applicable for. A license key not having any 
        /// restrictions is always applicable, otherwise the validity of the key is checked against the restrictions and the given context.
        /// </param>
        /// <returns>
        /// The <see cref="LicenseKey"/> instances found in the store. If found no license key, an empty collection will be returned.
        /// </returns>
        public IEnumerable<LicenseKey> GetApplicableLicenseKeys(long accountId, SoftwareLicenseContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The Where is deferred. Applicability, and the corrected time it uses, is evaluated
            // each time the sequence is enumerated rather than once here. Callers that enumerate
            // more than once, or later, can see different results; CreateOrGetLicenseKey calls
            // ToList at once.
            return GetAllLicenseKeysForAccount(accountId).Where(key => key.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc));
        }

        /// <summary>
        /// Returns the <see cref="LicenseKey"/> instance for a specific id.
        /// </summary>
        /// <param name="id">
        /// The id of the <see cref="LicenseKey"/> to retrieve.
        /// </param>
        /// <returns>
        /// The <see cref="LicenseKey"/> instance for the given id or null if not found.
        /// </returns>
        public LicenseKey GetLicenseKey(long id)
        {
            return _licenseKeyRepository.Get(id);
        }

        /// <summary>
        /// Attempts to get the <see cref="SoftwareLicenseContext"/> for an account. 
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <param name="context">
        /// The <see cref="SoftwareLicenseContext"/> of the account, if successful; otherwise, null.
        /// </param>
        /// <returns>
        /// true if a software license context for the account has been returned successfully, otherwise false.
        /// </returns>
        public bool TryGetSoftwareLicenseContext(long accountId, out SoftwareLicenseContext context)
        {
            return _licenseContextRepository.TryGet(accountId, out context);
        }

        /// <summary>
        /// Adds or updates the active <see cref="LicenseKey"/> for a specific <see cref="SoftwareLicenseContext"/> of an account.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <param name="context">
        /// The <see cref="SoftwareLicenseContext"/> for which the <see cref="LicenseKey"/> is to be the active one.
        /// </param>
        /// <param name="licenseKey">
        /// The <see cref="LicenseKey"/> to be the active one for the context.
        /// </param>
        /// <param name="notifyActiveKeyChangedEvent">
        /// true if the <see cref="ActiveLicenseKeyChanged"/> event should be raised, if the active license key has changed, otherwise false.
        /// </param>
        /// <returns>
        /// true if the key was added or updated.
        /// </returns>
        public bool AddOrUpdateActiveLicenseKey(long accountId, SoftwareLicenseContext context, LicenseKey licenseKey, bool notifyActiveKeyChangedEvent = false)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (licenseKey == null) throw new ArgumentNullException(nameof(licenseKey));
            if (!licenseKey.HasToken) throw new ArgumentException("The license key doesn't have a valid token.", nameof(licenseKey));
            // If the key is already active for this account and context, nothing is written and
            // false is returned, so no change event fires for a repeated request.
            var oldActiveLicenseKey = _licenseKeyRepository.GetActiveLicenseKey(accountId, context);
            if (oldActiveLicenseKey != null && oldActiveLicenseKey.Id == licenseKey.Id)
            {
                return false;
            }

            var isUpdated = _licenseKeyRepository.AddOrUpdateActiveLicenseKey(accountId, context, licenseKey);
            if (isUpdated)
            {
                // The old id is null and the old key string is empty when no key was active
                // before. The new id is cast to long? so that both ids have the type the event
                // arguments take.
                var oldLicenseKeyId = oldActiveLicenseKey?.Id;
                var oldLicenseKey = oldActiveLicenseKey?.Key ?? "";
                var newLicenseKeyId = (long?)licenseKey.Id;
                var newLicenseKey = licenseKey.Key;
                var newLicenseToken = licenseKey.Token.Jwt;
                // The session event is recorded for every change. The public event and the event
                // log entry follow only when notifyActiveKeyChangedEvent is true; the request path
                // sets it.
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.AddOrUpdateActiveLicenseKey ActiveLicenseKeyChanged(AccountId={accountId}, {context}, OldLicenseKey={oldLicenseKey}, NewLicenseKey={newLicenseKey})");
                if (notifyActiveKeyChangedEvent)
                {
                    ActiveLicenseKeyChanged?.Invoke(this, new ActiveSoftwareLicenseKeyChangedEventArgs(_clientId, accountId, oldLicenseKeyId, oldLicenseKey, newLicenseKeyId, newLicenseKey, newLicenseToken));
                    _eventLogRepository.Add(new ActiveSoftwareLicenseKeyChangedEvent(_clientId, accountId, oldLicenseKeyId, oldLicenseKey, newLicenseKeyId, newLicenseKey, newLicenseToken));
                }
            }

            return isUpdated;
        }

        /// <summary>
        /// Gets the active <see cref="LicenseKey"/> for an account.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <returns>
        /// The active <see cref="LicenseKey"/> for the account, or null if not found.
        /// </returns>
        public LicenseKey GetActiveLicenseKey(long accountId)
        {
            // Uses the context stored by the last successful license request. An account that has
            // never completed one has no context and gets null.
            if (TryGetSoftwareLicenseContext(accountId, out var context))
            {
                return GetActiveLicenseKey(accountId, context);
            }

            return null;
        }

        /// <summary>
        /// Gets the active <see cref="LicenseKey"/> for an account and <see cref="SoftwareLicenseContext"/>.
        /// </summary>
        /// <param name="accountId">
        /// Provides the account id on which to act on.
        /// </param>
        /// <param name="context">
        /// The <see cref="SoftwareLicenseContext"/> for which the active <see cref="LicenseKey"/>should be returned.
        /// </param>
        /// <returns>
        /// The active <see cref="LicenseKey"/> for the account and <see cref="SoftwareLicenseContext"/>, or null if not found.
        /// </returns>
        public LicenseKey GetActiveLicenseKey(long accountId, SoftwareLicenseContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return _licenseKeyRepository.GetActiveLicenseKey(accountId, context);
        }

        /// <summary>
        /// Schedules the license evaluation, i.e. update license token that will expire soon, delete key/token for expired keys.
        /// </summary>
        /// <returns>
        /// true if the license evaluation could be scheduled to run, otherwise false.
        /// </returns>
        /// <remarks>
        /// The license evaluation starts after due time and repeats by configuration.
        /// </remarks>
        public bool ScheduleLicenseEvaluation()
        {
            if (IsDisposedOrDisposing)
            {
                return false;
            }

            try
            {
                // Already running or scheduled counts as success, and the task is not started
                // again.
                if (_licenseEvaluation.IsRunningOrScheduledToRun)
                {
                    return true;
                }

                _licenseEvaluation.Start();
                _logger.Debug($"License evaluation is scheduled to run after {_licenseEvaluation.DueTime.TotalMinutes} minutes and repeats every {_licenseEvaluation.Interval.Minutes} minute(s).");
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to schedule license evaluation. {e}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorLicenseService_ScheduleLicenseEvaluation_Exception");
                // Raised as critical, unlike the request-path errors. Without a running
                // evaluation, tokens are not kept refreshed in the background.
                ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical: true, "Failed to schedule license evaluation.", e, "WebPortalClient.LicenseService.ScheduleLicenseEvaluation", string.Empty));
                return false;
            }
        }

        /// <summary>
        /// Returns whether the license evaluation (or delayed check) is currently running or is scheduled to run next time.
        /// </summary>
        /// <returns>
        /// true if it is currently running or scheduled to run next time, otherwise false.
        /// </returns>
        public bool IsLicenseEvaluationRunningOrScheduledToRun()
        {
            return _licenseEvaluation?.IsRunningOrScheduledToRun ?? false;
        }

        /// <summary>
        /// Releases all resources used by the current instance.
        /// </summary>
        public void Dispose()
        {
            // A repeat or concurrent second call returns at once. _isDisposed is set to false
            // before the task is disposed, so ScheduleLicenseEvaluation already refuses to start
            // anything during disposal.
            if (_isDisposed != null)
            {
                return;
            }

            _isDisposed = false;
            _licenseEvaluation?.Dispose();
            _isDisposed = true;
        }

        /// <summary>
        /// Tries sources from cheapest to most involved. A forced dialog comes first. Then, among
        /// locally applicable keys, it tries the suggested key, the stored active key for the
        /// context, and the one applicable key if there is exactly one. Only if none of these has a
        /// token does it contact the backend, which may create or download a token or show the
        /// dialog.
        /// </summary>
        private async Task<LicenseKey> CreateOrGetLicenseKey(Account account, SoftwareLicenseContext context, SoftwareLicenseOptions options, CancellationToken cancellationToken)
        {
            // This normalized value is used only for the session event. The lookups below read
            // options.SuggestedLicenseKey directly, and GetLicenseKeyBySuggestion treats null and
            // empty the same.
            var suggestedLicenseKey = !string.IsNullOrEmpty(options.SuggestedLicenseKey) ? options.SuggestedLicenseKey : "";
            var userIdHash = account.UserIdHash;
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, SuggestedLicenseKey={suggestedLicenseKey}, {context})");
            if (options.ForceShowSelectLicenseKeyDialog)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey SelectLicenseKey");
                var title = ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.Default.Title"];
                if (!string.IsNullOrEmpty(options.SelectLicenseKeyDialogTitle))
                {
                    title = options.SelectLicenseKeyDialogTitle;
                }

                // The forced dialog is given no pre-fetched key list, unlike the fallback dialog
                // further down, which receives the keys already fetched from the backend.
                var selectLicenseKeyDialogOptions = new SelectLicenseKeyDialogOptions(title, account, context, options.HostSelectLicenseKeyDialogInDentalToolWindow);
                return await ShowSelectLicenseKeyDialogAndReturnResultAsync(selectLicenseKeyDialogOptions, cancellationToken);
            }

            var applicableLicenseKeys = GetApplicableLicenseKeys(account.Id, context).ToList();
            var licenseKey = GetLicenseKeyBySuggestion(applicableLicenseKeys, options.SuggestedLicenseKey);
            if (licenseKey == null || !licenseKey.HasToken)
            {
                // The stored active key is looked up without any applicability filter, which is
                // why applicability is checked again after this step.
                licenseKey = GetActiveLicenseKey(account.Id, context);
            }

            if (licenseKey == null || !licenseKey.HasToken)
            {
                // Falls back to the applicable key only when it is the sole one, since there is
                // then nothing to choose between. With two or more, the code goes on toward the
                // backend or the dialog.
                if (applicableLicenseKeys.Count == 1)
                {
                    licenseKey = applicableLicenseKeys.First();
                }
            }

            if (licenseKey != null && !licenseKey.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
            {
                // The backend might have changed the license key (i.e. set an expire date / reached max. instances limit).
                licenseKey = null;
            }

            if (licenseKey == null || !licenseKey.HasToken)
            {
                var licenseKeys = await FetchLicenseKeysAsync(account, context, cancellationToken);
                var licenseTokensMeta = await FetchLicenseTokensMetaDataAsync(account, licenseKeys, cancellationToken);
                // A fetched key counts as unclaimed when no token metadata exists for it. For
                // example, with three fetched keys of which one has metadata, there are two
                // unclaimed keys and one metadata entry. Neither automatic branch applies, so the
                // suggestion or the dialog decides.
                var unclaimedLicenseKeys = licenseKeys.Where(k => !licenseTokensMeta.Any(t => t.LicenseKey == k.Key)).ToArray();
                // A token is created automatically only when there is exactly one key and no token
                // exists for any key. A token is downloaded automatically only when there is
                // exactly one token and no unclaimed key. Any other mix needs a suggestion or a
                // choice by the user.
                if (unclaimedLicenseKeys.Length == 1 && licenseTokensMeta.Length == 0)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey CreateLicenseTokenAsync(UnclaimedLicenseKeys=1, LicenseTokenMeta=0)");
                    var newKey = unclaimedLicenseKeys[0];
                    licenseKey = await CreateLicenseTokenAsync(account, newKey, cancellationToken);
                }
                else if (unclaimedLicenseKeys.Length == 0 && licenseTokensMeta.Length == 1)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey DownloadLicenseTokenAsync(UnclaimedLicenseKeys=0, LicenseTokenMeta=1)");
                    // Cannot fail to find a match, because the metadata was filtered to keys in
                    // licenseKeys when it was fetched.
                    var key = licenseKeys.First(i => i.Key == licenseTokensMeta[0].LicenseKey);
                    licenseKey = await DownloadLicenseTokenAsync(account, key, cancellationToken);
                }
                else
                {
                    // Check whether license key from options.SuggestedLicenseKey is contained in the fetched licenseKeys
                    licenseKey = GetLicenseKeyBySuggestion(licenseKeys, options.SuggestedLicenseKey);
                    if (licenseKey != null)
                    {
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey FetchedSuggestedLicenseKeyFromBackend(LicenseKey=" + options.SuggestedLicenseKey + ")");
                        licenseKey = await CreateOrDownloadLicenseTokenAsync(account, licenseKey, cancellationToken);
                    }
                    else
                    {
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrGetLicenseKey SelectLicenseKey(UnclaimedLicenseKeys={unclaimedLicenseKeys.Length}, LicenseTokenMeta={licenseTokensMeta.Length})");
                        var title = ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.Default.Title"];
                        if (!string.IsNullOrEmpty(options.SelectLicenseKeyDialogTitle))
                        {
                            title = options.SelectLicenseKeyDialogTitle;
                        }

                        var selectLicenseKeyDialogOptions = new SelectLicenseKeyDialogOptions(title, account, context, licenseKeys, options.HostSelectLicenseKeyDialogInDentalToolWindow);
                        licenseKey = await ShowSelectLicenseKeyDialogAndReturnResultAsync(selectLicenseKeyDialogOptions, cancellationToken);
                    }
                }
            }

            return licenseKey;
        }

        /// <summary>
        /// Maps the dialog result four ways. A selection leads to creating or downloading its
        /// token. Cancellation rethrows the result's exception. An error or a login request throws
        /// SelectLicenseKeyFailedException. Closing without a choice returns null, which the
        /// request path reports as NoElegibleLicenseKeysFound.
        /// </summary>
        private async Task<LicenseKey> ShowSelectLicenseKeyDialogAndReturnResultAsync(SelectLicenseKeyDialogOptions options, CancellationToken cancellationToken)
        {
            var account = options.Account;
            var userIdHash = account.UserIdHash;
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ShowSelectLicenseKeyDialogAndReturnResultAsync(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {options.Context})");
            var result = await _dialogService.ShowSelectLicenseKeyDialogAsync(this, _systemTimeEvaluationService, options, cancellationToken);
            if (result.IsSuccess())
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ShowSelectLicenseKeyDialogAndReturnResultAsync Success(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {options.Context}, SelectedLicenseKey={result.SelectedKey.Key})");
                return await CreateOrDownloadLicenseTokenAsync(account, result.SelectedKey, cancellationToken);
            }
            else if (result.IsCancelled)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ShowSelectLicenseKeyDialogAndReturnResultAsync Cancelled(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {options.Context})");
                throw result.Exception;
            }
            else if (result.HasException || result.HasErrorReportingAdditionalMessage || result.UserLoginRequired)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ShowSelectLicenseKeyDialogAndReturnResultAsync FailedWithError(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, UserLoginRequired={result.UserLoginRequired}, {options.Context})");
                throw new SelectLicenseKeyFailedException("Select license key operation failed with error.", result.ErrorReportingAdditionalMessage, result.UserLoginRequired, result.Exception);
            }
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.ShowSelectLicenseKeyDialogAndReturnResultAsync ClosedWithoutSelectedLicenseKey(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {options.Context})");
            return null;
        }

        /// <summary>
        /// Looks up the key by its string. A stored copy is reused only if it belongs to this
        /// account and already has a token. Otherwise it asks the backend whether a token exists
        /// for this machine and downloads it if so, or creates a new one if not.
        /// </summary>
        private async Task<LicenseKey> CreateOrDownloadLicenseTokenAsync(Account account, LicenseKey licenseKey, CancellationToken cancellationToken)
        {
            var userIdHash = account.UserIdHash;
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrDownloadLicenseTokenAsync(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey.Key})");
            var dbKey = _licenseKeyRepository.Get(licenseKey.Key);
            if (dbKey != null && dbKey.AccountId == account.Id && dbKey.HasToken)
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrDownloadLicenseTokenAsync Skipped(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey.Key})");
                return dbKey;
            }

            var licenseTokenMeta = await FetchLicenseTokenMetaDataForKeyAsync(account, licenseKey, cancellationToken);
            if (licenseTokenMeta != null)
            {
                // License token exists and can be downloaded.
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrDownloadLicenseTokenAsync DownloadLicenseToken(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey.Key})");
                return await DownloadLicenseTokenAsync(account, licenseKey, cancellationToken);
            }

            // Creates the license token for the key (one-time generation of license token).
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateOrDownloadLicenseTokenAsync CreateLicenseToken(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey.Key})");
            return await CreateLicenseTokenAsync(account, licenseKey, cancellationToken);
        }

        /// <summary>
        /// Matches with string ==, which is exact and case-sensitive. A null or empty suggestion
        /// always gives null without scanning the list.
        /// </summary>
        private LicenseKey GetLicenseKeyBySuggestion(IEnumerable<LicenseKey> applicableLicenseKeys, string suggestedLicenseKey)
        {
            if (string.IsNullOrEmpty(suggestedLicenseKey))
            {
                return null;
            }
            return applicableLicenseKeys.FirstOrDefault(key => key.Key == suggestedLicenseKey);
        }

        /// <summary>
        /// Goes through RemoveLicenseKey, so each expired key of the active account also raises
        /// LicenseCheckRequired and writes an event log entry.
        /// </summary>
        private void RemoveExpiredLicenseKeys(long accountId)
        {
            var licenseKeys = GetAllLicenseKeysForAccount(accountId);
            foreach (var licenseKey in licenseKeys)
            {
                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey);
                }
            }
        }

        /// <summary>
        /// Returns the metadata entry for this one key, or null when the backend has no token for
        /// it on this machine.
        /// </summary>
        private async Task<LicenseTokenMetaDataDto> FetchLicenseTokenMetaDataForKeyAsync(Account account, LicenseKey licenseKey, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (licenseKey == null) throw new ArgumentNullException(nameof(licenseKey));
            return (await FetchLicenseTokensMetaDataAsync(account, new List<LicenseKey>() { licenseKey }, cancellationToken, requestTimeout)).FirstOrDefault();
        }

        /// <summary>
        /// Supplies this machine's two identifiers from the app info, so the metadata describes
        /// tokens bound to this machine.
        /// </summary>
        private Task<LicenseTokenMetaDataDto[]> FetchLicenseTokensMetaDataAsync(Account account, IReadOnlyList<LicenseKey> applicableLicenseKeys, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return FetchLicenseTokensMetaDataAsync(account, applicableLicenseKeys, _appInfo.MachineGuidL, _appInfo.MachineGuidN, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// The backend returns metadata for every token tied to the machine identifiers. Only
        /// entries whose license key is in the given list are kept. Failures follow the same scheme
        /// as the key fetch: access-token problems mean login required, and 401 sets the login
        /// flag.
        /// </summary>
        private async Task<LicenseTokenMetaDataDto[]> FetchLicenseTokensMetaDataAsync(Account account, IReadOnlyList<LicenseKey> applicableLicenseKeys, string guidL, string guidN, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            var userIdHash = account.UserIdHash;
            RequestContext requestContext;
            try
            {
                requestContext = await GetRequestContextAsync(account, requestTimeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Fetch license token meta data operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Fetch license token meta data operation was aborted. Unable to get valid access token (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}). {e}");
                throw new FetchLicenseTokensMetaDataFailedException("Failed to license token meta data.", "WebPortalClient.LicenseService.FetchLicenseTokensMetaDataAsync.RequestContext", userLoginRequired: true, e);
            }

            var userLoginRequired = false;
            try
            {
                var reply = await _licenseServerApiClient.GetLicenseTokensMetaDataAsync(guidL, guidN, requestContext, cancellationToken, requestTimeout);
                if (reply.IsSuccess())
                {
                    _logger.Debug($"Fetch license token metadata request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseTokensMetaDataAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    return reply.Content.Where(tokenMeta => applicableLicenseKeys.Any(key => key.Key == tokenMeta.LicenseKey)).ToArray();
                }
                else
                {
                    if (reply.IsCancelled)
                    {
                        throw reply.Exception;
                    }
                    if (reply.HasStatusCode(HttpStatusCode.Unauthorized))
                    {
                        userLoginRequired = true;
                    }

                    _logger.Warn($"Fetch license token metadata request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired}). {reply.GetFormattedErrorMessage(true)}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseTokensMetaDataAsync Failed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}, UserLoginRequired={userLoginRequired})");
                    throw new FailedRequestException(reply.GetFormattedErrorMessage(true), reply.Exception);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Fetch license token meta data operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to fetch license token meta data. {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.FetchLicenseTokensMetaDataAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, UserLoginRequired={userLoginRequired})");
                throw new FetchLicenseTokensMetaDataFailedException("Failed to fetch license token meta data.", "WebPortalClient.LicenseService.FetchLicenseTokensMetaDataAsync", userLoginRequired, e);
            }
        }

        /// <summary>
        /// Uses the service's own app info, which carries the machine details the create command
        /// sends.
        /// </summary>
        private Task<LicenseKey> CreateLicenseTokenAsync(IAccount account, LicenseKey licenseKey, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return CreateLicenseTokenAsync(account, licenseKey, _appInfo, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// Sends a CreateLicenseTokenCommand through the dispatcher and returns the key with its
        /// new token. A failed result records its message and login flag, then throws its exception
        /// into the catch blocks here. A terminated session is ended through SessionService unless
        /// that is already under way, and an expired session is announced; both set login required.
        /// </summary>
        private async Task<LicenseKey> CreateLicenseTokenAsync(IAccount account, LicenseKey licenseKey, WebPortalAppInfo appInfo, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            var key = licenseKey.Key;
            var userIdHash = account.UserIdHash;
            var errorReportingAdditionalMessage = "";
            var userLoginRequired = false;

            try
            {
                var command = new CreateLicenseTokenCommand(account.Id, licenseKey, appInfo, requestTimeout);
                var result = await _commandDispatcher.SendAsync<CreateLicenseTokenCommand, CreateLicenseTokenResult>(command, cancellationToken);
                if (result.IsSuccess())
                {
                    return result.LicenseKey!;
                }

                errorReportingAdditionalMessage = result.ErrorReportingAdditionalMessage;
                userLoginRequired = result.UserLoginRequired;
                throw result.Exception;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Create license token operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw;
            }
            catch (SessionTerminatedException e)
            {
                _logger.Warn($"Session was terminated during create license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateLicenseTokenAsync SessionTerminated(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""})");
                if (!e.IsTerminationAlreadyInProgress)
                {
                    await _sessionService.TerminateSessionAsync(e.SessionId, e.TerminationMessage);
                }

                throw new CreateLicenseTokenFailedException("Session was terminated during create license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (SessionExpiredException e)
            {
                _logger.Warn($"Session expired during create license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateLicenseTokenAsync SessionExpired(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                _sessionService.RaiseSessionExpired(e.SessionId);
                throw new CreateLicenseTokenFailedException("Session expired during create license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to create license token (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.CreateLicenseTokenAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw new CreateLicenseTokenFailedException("Failed to create license token.", errorReportingAdditionalMessage, userLoginRequired, e);
            }
        }

        private Task<LicenseKey> DownloadLicenseTokenAsync(IAccount account, LicenseKey licenseKey, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return DownloadLicenseTokenAsync(account, licenseKey, _appInfo, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// Built the same way as CreateLicenseTokenAsync, but it sends a
        /// DownloadLicenseTokenCommand for a token that already exists. Its session and error
        /// handling is the same.
        /// </summary>
        private async Task<LicenseKey> DownloadLicenseTokenAsync(IAccount account, LicenseKey licenseKey, WebPortalAppInfo appInfo, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            var key = licenseKey.Key;
            var userIdHash = account.UserIdHash;
            var errorReportingAdditionalMessage = "";
            var userLoginRequired = false;

            try
            {
                var command = new DownloadLicenseTokenCommand(account.Id, licenseKey, appInfo, requestTimeout);
                var result = await _commandDispatcher.SendAsync<DownloadLicenseTokenCommand, DownloadLicenseTokenResult>(command, cancellationToken);
                if (result.IsSuccess())
                {
                    return result.LicenseKey!;
                }

                errorReportingAdditionalMessage = result.ErrorReportingAdditionalMessage;
                userLoginRequired = result.UserLoginRequired;
                throw result.Exception;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Download existing license token operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw;
            }
            catch (SessionTerminatedException e)
            {
                _logger.Warn($"Session was terminated during download license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.DownloadLicenseTokenAsync SessionTerminated(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""})");
                if (!e.IsTerminationAlreadyInProgress)
                {
                    await _sessionService.TerminateSessionAsync(e.SessionId, e.TerminationMessage);
                }

                throw new DownloadLicenseTokenFailedException("Session was terminated during download license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (SessionExpiredException e)
            {
                _logger.Warn($"Session expired during download license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.DownloadLicenseTokenAsync SessionExpired(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                _sessionService.RaiseSessionExpired(e.SessionId);
                throw new DownloadLicenseTokenFailedException("Session expired during download license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to download existing license token (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.DownloadLicenseTokenAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw new DownloadLicenseTokenFailedException("Failed to download exisiting license token.", errorReportingAdditionalMessage, userLoginRequired, e);
            }
        }

        /// <summary>
        /// Passes forceRefresh as false, so a token that ShouldRefresh considers still good enough
        /// is returned without a backend call.
        /// </summary>
        private Task<RefreshLicenseTokenResult> RefreshLicenseTokenAsync(IAccount account, LicenseKey licenseKey, TimeSpan? desiredValidTimeOfToken, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            return RefreshLicenseTokenAsync(account, licenseKey, desiredValidTimeOfToken, false, cancellationToken, requestTimeout);
        }

        /// <summary>
        /// Reports expiry, skipped refreshes and session problems through the returned result
        /// instead of throwing. Only cancellation propagates as-is. Other exceptions, including the
        /// ownership and missing-token checks below, become RefreshLicenseTokenFailedException with
        /// login not required.
        /// </summary>
        private async Task<RefreshLicenseTokenResult> RefreshLicenseTokenAsync(IAccount account, LicenseKey licenseKey, TimeSpan? desiredValidTimeOfToken, bool forceRefresh, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            if (licenseKey == null)
            {
                throw new ArgumentNullException(nameof(licenseKey));
            }

            var userIdHash = account.UserIdHash;
            var key = licenseKey.Key;
            // Formats only for logging. For example, a skew of 1.23456 seconds becomes "1.23s",
            // using the invariant culture so the decimal point is a dot, and an unknown skew
            // becomes "?".
            var clockSkewForLogging = _systemTimeEvaluationService.SystemTimeLastMeasuredClockSkew.HasValue ? Math.Round(_systemTimeEvaluationService.SystemTimeLastMeasuredClockSkew.Value.TotalSeconds, 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + "s" : "?";
            try
            {
                _logger.Debug($"RefreshLicenseTokenAsync was called (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging})");
                if (!licenseKey.HasToken)
                {
                    throw new InvalidOperationException("The license key doesn't have an corresponding license token that can be refreshed");
                }

                if (licenseKey.AccountId != account.Id)
                {
                    throw new InvalidOperationException($"The license key isn't owned by the account {account.Id}.");
                }

                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Warn($"RefreshLicenseTokenAsync failed to refresh license token because it is expired (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging}).");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RefreshLicenseTokenAsync.FailedDueToExpiredToken(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging})");
                    // Returned rather than thrown, so the request path can remove the key and
                    // retry instead of failing.
                    return new RefreshLicenseTokenResult() { LicenseOrLicenseKeyExpired = true };
                }

                if (!forceRefresh && !licenseKey.Token!.ShouldRefresh(desiredValidTimeOfToken, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Debug($"RefreshLicenseTokenAsync ignored due to ShouldRefresh (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging}).");
                    // The caller's key is returned unchanged, with SkippedRefresh set to show that
                    // no backend call was made.
                    return new RefreshLicenseTokenResult() { LicenseKey = licenseKey, SkippedRefresh = true };
                }

                var command = new RefreshLicenseTokenCommand(account.Id, licenseKey.Key, desiredValidTimeOfToken, forceRefresh, requestTimeout);
                var result = await _commandDispatcher.SendAsync<RefreshLicenseTokenCommand, RefreshLicenseTokenResult>(command, cancellationToken);
                // Session handling depends on the result. Termination is carried out here only
                // when it was requested, is not already in progress and the exception is a
                // SessionTerminatedException. An expired session is announced. In both cases the
                // result is still returned for the caller to interpret.
                if (result.SessionTerminationRequested && !result.SessionTerminationInProgress)
                {
                    if (result.Exception is SessionTerminatedException e)
                    {
                        _logger.Warn($"Session was terminated during refresh license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""})");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RefreshLicenseTokenAsync SessionTerminated(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""})");
                        await _sessionService.TerminateSessionAsync(e.SessionId, e.TerminationMessage);
                    }
                }
                else if (result.SessionExpired && result.Exception is SessionExpiredException expiredException)
                {
                    _logger.Warn($"Session expired during refresh license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RefreshLicenseTokenAsync SessionExpired(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                    _sessionService.RaiseSessionExpired(expiredException.SessionId);
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Refresh license token operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging})");
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to refresh license token (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.RefreshLicenseTokenAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ClockSkew={clockSkewForLogging})");
                throw new RefreshLicenseTokenFailedException("Failed to refresh license token.", "", userLoginRequired: false, e);
            }
        }

        /// <summary>
        /// Returns the key unchanged when it has expired, so the caller's later checks handle it,
        /// or when its token does not need upgrading for this machine's identifier. A key without a
        /// token always goes to the upgrade command. Failures are wrapped the same way as for
        /// create and download, as UpgradeLicenseTokenFailedException.
        /// </summary>
        private async Task<LicenseKey> UpgradeLicenseTokenAsync(Account account, LicenseKey licenseKey, bool canRaiseUpgradedEvent, CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            if (licenseKey == null)
            {
                throw new ArgumentNullException(nameof(licenseKey));
            }

            var key = licenseKey.Key;
            var userIdHash = account.UserIdHash;
            var errorReportingAdditionalMessage = "";
            var userLoginRequired = false;

            try
            {
                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.UpgradeLicenseTokenAsync SkippedWithExpiredLicenseOrLicenseKey(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                    return licenseKey;
                }

                if (licenseKey.HasToken && !licenseKey.Token.ShouldUpgrade(_appInfo.MachineGuidN))
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.UpgradeLicenseTokenAsync Skipped(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                    return licenseKey;
                }

                // canRaiseUpgradedEvent is passed through to the command; the request path passes
                // true.
                var command = new UpgradeLicenseTokenCommand(account.Id, key, _appInfo.MachineGuidN, canRaiseUpgradedEvent, requestTimeout);
                var result = await _commandDispatcher.SendAsync<UpgradeLicenseTokenCommand, UpgradeLicenseTokenResult>(command, cancellationToken);
                if (result.IsSuccess())
                {
                    return result.LicenseKey!;
                }

                errorReportingAdditionalMessage = result.ErrorReportingAdditionalMessage;
                userLoginRequired = result.UserLoginRequired;
                throw result.Exception;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Upgrade license token operation was cancelled (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw;
            }
            catch (SessionTerminatedException e)
            {
                _logger.Warn($"Session was terminated during upgrade license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.UpgradeLicenseTokenAsync SessionTerminated(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, {nameof(e.IsTerminationAlreadyInProgress)}={e.IsTerminationAlreadyInProgress}, {nameof(e.TerminationMessage)}={e.TerminationMessage ?? ""})");
                if (!e.IsTerminationAlreadyInProgress)
                {
                    await _sessionService.TerminateSessionAsync(e.SessionId, e.TerminationMessage);
                }

                throw new UpgradeLicenseTokenFailedException("Session was terminated during upgrade license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (SessionExpiredException e)
            {
                _logger.Warn($"Session expired during upgrade license token operation (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.UpgradeLicenseTokenAsync SessionExpired(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                _sessionService.RaiseSessionExpired(e.SessionId);
                throw new UpgradeLicenseTokenFailedException("Session expired during upgrade license token operation.", errorReportingAdditionalMessage, userLoginRequired: true, e);
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to upgrade license token (AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseService.UpgradeLicenseTokenAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                throw new UpgradeLicenseTokenFailedException("Failed to upgrade license token.", errorReportingAdditionalMessage, userLoginRequired, e);
            }
        }

        private Task<RequestContext> GetRequestContextAsync(Account account, TimeSpan? requestTimeout, CancellationToken cancellationToken)
        {
            // Asks for an access token that stays valid for five minutes, one minute more than the
            // four the license token refresh asks for.
            return GetRequestContextAsync(account, requestTimeout, cancellationToken, TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Builds the authorization for direct LicenseServerApiClient calls from a session
        /// refreshed to last at least the desired time. The two InvalidOperationExceptions are
        /// thrown before any network call, and the calling methods wrap them as login-required
        /// failures.
        /// </summary>
        private async Task<RequestContext> GetRequestContextAsync(Account account, TimeSpan? requestTimeout, CancellationToken cancellationToken, TimeSpan desiredValidTimeOfAccessToken)
        {
            if (!account.HasSession)
            {
                throw new InvalidOperationException($"The account doesn't have an active session (AccountId={account.Id}, UserId={account.UserIdHash})");
            }

            // Only a refresh token explicitly flagged invalid blocks the attempt here. A null flag
            // lets the session refresh be tried.
            if (account.Session.IsAccessTokenExpired() && account.Session.IsRefreshTokenInvalid == true)
            {
                throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={account.Id}, UserId={account.UserIdHash})");
            }

            // Cancelling this refresh does not terminate the session.
            var refreshSessionResult = await _sessionService.RefreshSessionAsync(account.Session.Id, cancellationToken, requestTimeout, desiredValidTimeOfAccessToken);
            if (refreshSessionResult.IsSuccess())
            {
                return new RequestContext(refreshSessionResult.Session.AccessToken);
            }

            // For instance the user could log out while the active session was about to be refreshed.
            throw refreshSessionResult.Exception;
        }

        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            // Re-raised with this service as the sender, so subscribers see errors from the
            // background evaluation as coming from the license service.
            ClientError?.Invoke(this, e);
        }

        private void OnLicenseTokenUpdated(object sender, SoftwareLicenseTokenUpdatedEventArgs e)
        {
            // Forwarded unchanged apart from the sender, so token updates made by the background
            // evaluation reach subscribers of this service.
            LicenseTokenUpdated?.Invoke(this, e);
        }
    }
}
