/*
 * Creates, downloads, refreshes and upgrades the signed license token kept with a license key in
 * the local repository, on behalf of one client. Each typed HandleAsync runs its worker through
 * the shared ClientAccessSynchronizer and turns any exception that escapes into fields on a result
 * object, while the non-generic HandleAsync picks the typed overload by exact command type. A
 * worker loads the account, checks the cached key and may finish without any network call.
 * Otherwise it gets a bearer RequestContext from GetRequestContextForAccountAsync, which refreshes
 * the account session first, then sends the license-server request. A returned token is validated,
 * with a client/server clock comparison when the failure is time related, then stored and recorded
 * as an event, and workers report their own failures through Exception, ErrorMessage and flags
 * such as UserLoginRequired.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.LicenseServer.Requests;
using Welnodor.WebPortalClient.Api.LicenseServer.Responses;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Models.Events;
using Welnodor.WebPortalClient.Time;

namespace Welnodor.WebPortalClient.Services.Handlers
{
    /// <summary>
    /// Four of the five typed interfaces lead to a worker that follows one pattern: optional cache
    /// short-cut, request context, server call, token validation, persistence. The dynamic-license
    /// interface is implemented only to refuse the command. The non-generic ICommandHandler lets
    /// callers that hold a plain Command reach the same typed overloads.
    /// </summary>
    internal class LicenseCommandHandler : 
        ICommandHandler<CreateLicenseTokenCommand, CreateLicenseTokenResult>,
        ICommandHandler,
        ICommandHandler<DownloadLicenseTokenCommand, DownloadLicenseTokenResult>,
        ICommandHandler<RefreshLicenseTokenCommand, RefreshLicenseTokenResult>,
        ICommandHandler<UpgradeLicenseTokenCommand, UpgradeLicenseTokenResult>,
        ICommandHandler<CreateDynamicLicenseCommand, CreateDynamicLicenseResult>
    {
        /// <summary>
        /// Written into every event-log entry this handler records (created, downloaded, refreshed,
        /// upgraded), together with the account id, so events can be traced back to this client.
        /// </summary>
        private readonly long _clientId;
        private readonly ILogger _logger;
        /// <summary>
        /// Every public HandleAsync runs its worker through this one synchronizer. The nested
        /// upgrade calls made from the create and download paths run inside that same synchronized
        /// call and do not go through the synchronizer again.
        /// </summary>
        private readonly ClientAccessSynchronizer _accessSynchronizer;
        /// <summary>
        /// Held so the three repositories below can be taken from it once, at construction.
        /// </summary>
        private readonly IRepositoryProvider _provider;
        /// <summary>
        /// Cache of license keys and their tokens, looked up by the key string. Each worker that
        /// gets a token back from the server writes through AddOrUpdate here.
        /// </summary>
        private readonly LicenseKeyRepository _licenseKeyRepository;
        /// <summary>
        /// Source of the account record, loaded with eager loading, that supplies the session,
        /// UserIdHash and SessionUuid used for requests and log lines.
        /// </summary>
        private readonly AccountRepository _accountRepository;
        /// <summary>
        /// Receives the Software*Event records written after a token is successfully created,
        /// downloaded, refreshed or upgraded.
        /// </summary>
        private readonly EventLogRepository _eventLogRepository;
        /// <summary>
        /// Supplies LicenseTokenValidationHandler, which is passed to every LicenseToken built from
        /// a server response so that IsValid can check it.
        /// </summary>
        private readonly IWebPortalConfig _config;
        /// <summary>
        /// Handler-level app info. Only the upgrade check that follows a successful download reads
        /// its MachineGuidN; the create and download paths otherwise use the app info carried by
        /// the command.
        /// </summary>
        private readonly WebPortalAppInfo _appInfo;
        /// <summary>
        /// Sends the create, download, refresh and upgrade requests. Each response exposes
        /// IsSuccess, IsCancelled, status-code checks, RequestId and the HTTP Date header.
        /// </summary>
        private readonly LicenseServerApiClient _apiClient;
        /// <summary>
        /// Used only inside GetRequestContextForAccountAsync, to make sure the account session
        /// holds an access token that stays valid long enough for the request that follows.
        /// </summary>
        private readonly RefreshSessionHelper _refreshSessionHelper;
        /// <summary>
        /// Supplies MaxAllowedClockSkew for the client/server time comparison,
        /// SystemTimeCorrectedByServerTimeUtc for the expiry and refresh decisions, and
        /// SystemTimeLastMeasuredClockSkew, which appears only in refresh log lines.
        /// </summary>
        private readonly ISystemTimeEvaluationService _systemTimeEvaluationService;

        /// <summary>
        /// clientId is the only argument that is not null-checked. Every reference argument throws
        /// ArgumentNullException when it is null, so a handler that was built successfully can
        /// dereference all of its fields without further checks.
        /// </summary>
        public LicenseCommandHandler(
            long clientId,
            ILogger logger,
            ISystemTimeEvaluationService systemTimeEvaluationService,
            ClientAccessSynchronizer accessSynchronizer,
            IRepositoryProvider provider,
            IWebPortalConfig config,
            WebPortalAppInfo appInfo,
            LicenseServerApiClient apiClient,
            RefreshSessionHelper refreshSessionHelper)
        {
            _clientId = clientId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _accessSynchronizer = accessSynchronizer ?? throw new ArgumentNullException(nameof(accessSynchronizer));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            // This read relies on the null check on the line above. _provider must be assigned,
            // and a null provider rejected, before its repository properties are read here and on
            // the two lines below.
            _licenseKeyRepository = _provider.LicenseKeyRepository;
            _systemTimeEvaluationService = systemTimeEvaluationService ?? throw new ArgumentNullException(nameof(systemTimeEvaluationService));
            _accountRepository = _provider.AccountRepository;
            _eventLogRepository = _provider.EventLogRepository;
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _refreshSessionHelper = refreshSessionHelper ?? throw new ArgumentNullException(nameof(refreshSessionHelper));
        }

        /// <summary>
        /// Runs CreateLicenseTokenAsync through the access synchronizer. The synchronizer returns
        /// the finished result directly, so the method does no asynchronous work of its own and
        /// wraps that result in a completed task.
        /// </summary>
        public Task<CreateLicenseTokenResult> HandleAsync(CreateLicenseTokenCommand command, CancellationToken cancellationToken)
        {
            // A default result is created up front so the catch block has an object to fill if the
            // synchronizer call throws before a worker result is assigned, for example on
            // cancellation.
            var result = new CreateLicenseTokenResult();

            try
            {
                // The lambda passes the command's own AppInfo and RequestTimeout. The same
                // cancellation token goes both to the worker and to the synchronizer.
                result = _accessSynchronizer.RunWithSynchronizedAccess(async () =>
                {
                    return await CreateLicenseTokenAsync(
                        command.AccountId,
                        command.LicenseKey,
                        command.AppInfo,
                        cancellationToken,
                        requestTimeout: command.RequestTimeout);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                // The worker already catches its own exceptions, so this block only sees failures
                // raised around it, such as from the synchronizer. The exception is stored on the
                // result, never rethrown.
                _logger.Error($"Error occurred in create license token handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.HandleAsync.CreateLicenseTokenAsync";
            }

            // Completed task holding either the worker's result or the default result filled in by
            // the catch block.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Same wrapper shape as the create handler, running the private DownloadLicenseTokenAsync
        /// worker with the command's account, key, app info and timeout.
        /// </summary>
        public Task<DownloadLicenseTokenResult> HandleAsync(DownloadLicenseTokenCommand command, CancellationToken cancellationToken)
        {
            var result = new DownloadLicenseTokenResult();

            try
            {
                // The download worker is private, so this handler is the only way callers outside
                // the class reach it.
                result = _accessSynchronizer.RunWithSynchronizedAccess(async () =>
                {
                    return await DownloadLicenseTokenAsync(
                        command.AccountId,
                        command.LicenseKey,
                        command.AppInfo,
                        cancellationToken,
                        requestTimeout: command.RequestTimeout);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred in download license token handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.HandleAsync.DownloadLicenseTokenAsync";
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Refresh wrapper. Unlike create and download it passes the key as the command's
        /// LicenseKey value together with DesiredValidTimeOfToken and ForceRefresh, which the
        /// worker uses to decide whether to contact the server at all.
        /// </summary>
        public Task<RefreshLicenseTokenResult> HandleAsync(RefreshLicenseTokenCommand command, CancellationToken cancellationToken)
        {
            var result = new RefreshLicenseTokenResult();

            try
            {
                result = _accessSynchronizer.RunWithSynchronizedAccess(async () =>
                {
                    return await RefreshLicenseTokenAsync(
                        command.AccountId,
                        command.LicenseKey,
                        command.DesiredValidTimeOfToken,
                        command.ForceRefresh,
                        cancellationToken,
                        requestTimeout: command.RequestTimeout);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred in refresh license token handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.HandleAsync.RefreshLicenseTokenAsync";
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Upgrade wrapper. It calls the overload that takes ids and a key string, so the account
        /// and the stored key are looked up before the overload that does the actual upgrade runs.
        /// </summary>
        public Task<UpgradeLicenseTokenResult> HandleAsync(UpgradeLicenseTokenCommand command, CancellationToken cancellationToken)
        {
            var result = new UpgradeLicenseTokenResult();

            try
            {
                result = _accessSynchronizer.RunWithSynchronizedAccess(async () =>
                {
                    // MachineGuidN and CanRaiseUpgradedEvent come straight from the command. Here
                    // the caller decides whether a successful upgrade is logged as an event,
                    // whereas the nested upgrade during create always passes true and the one
                    // after download always passes false.
                    return await UpgradeLicenseTokenAsync(
                        command.AccountId,
                        command.LicenseKey,
                        command.MachineGuidN,
                        command.CanRaiseUpgradedEvent,
                        cancellationToken,
                        requestTimeout: command.RequestTimeout);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred in upgrade license token handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.HandleAsync.UpgradeLicenseTokenAsync";
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Always refuses. The exception is thrown synchronously rather than placed on a result, so
        /// it reaches the caller directly, including through the non-generic dispatch below.
        /// </summary>
        public Task<CreateDynamicLicenseResult> HandleAsync(CreateDynamicLicenseCommand command, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Create dynamic license is not supported with the current product mode configuration");
        }

        /// <summary>
        /// Dispatches on the exact runtime type of the command and awaits the typed overload. Each
        /// typed result is returned as the base CommandResult.
        /// </summary>
        async Task<CommandResult> ICommandHandler.HandleAsync(Command command, CancellationToken cancellationToken)
        {
            // The check compares GetType() with typeof for equality, so a subclass of any of these
            // commands matches none of the branches and ends at the NotSupportedException below.
            if (command.GetType() == typeof(CreateLicenseTokenCommand))
            {
                return await HandleAsync((CreateLicenseTokenCommand)command, cancellationToken);
            }

            if (command.GetType() == typeof(DownloadLicenseTokenCommand))
            {
                return await HandleAsync((DownloadLicenseTokenCommand)command, cancellationToken);
            }

            if (command.GetType() == typeof(RefreshLicenseTokenCommand))
            {
                return await HandleAsync((RefreshLicenseTokenCommand)command, cancellationToken);
            }

            if (command.GetType() == typeof(UpgradeLicenseTokenCommand))
            {
                return await HandleAsync((UpgradeLicenseTokenCommand)command, cancellationToken);
            }

            if (command.GetType() == typeof(CreateDynamicLicenseCommand))
            {
                // The awaited call throws NotSupportedException, which escapes this method, unlike
                // failures of the other four commands.
                return await HandleAsync((CreateDynamicLicenseCommand)command, cancellationToken);
            }

            // Reached for any command type not listed above. The message carries the runtime type
            // name for diagnosis.
            throw new NotSupportedException($"The '{command.GetType().Name}' command can't be handled by '{nameof(LicenseCommandHandler)}'");
        }

        /// <summary>
        /// Public worker for the create command. When the cached token for this key is still usable
        /// it returns the stored key, upgraded first if needed. Otherwise it asks the server for a
        /// new token, validates it, stores it on the command's key and records a created event.
        /// Every failure ends up on the returned result.
        /// </summary>
        public async Task<CreateLicenseTokenResult> CreateLicenseTokenAsync(
            long accountId,
            LicenseKey licenseKey,
            WebPortalAppInfo appInfo,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default(TimeSpan?))
        {
            // Any failure, including the argument checks below, is written onto this object. The
            // method therefore always returns a result, never an exception.
            var result = new CreateLicenseTokenResult();
            // Read before the try block. The catch blocks and log lines reuse this string, so it
            // does not have to be read from the key object again.
            string key = licenseKey.Key;

            try
            {
                // These argument checks throw inside the try, so a null app info or an empty
                // MachineGuidL comes back as a "failed with exception" result with the exception
                // attached.
                if (appInfo == null)
                {
                    throw new ArgumentNullException(nameof(appInfo));
                }

                if (string.IsNullOrEmpty(appInfo.MachineGuidL))
                {
                    throw new ArgumentException("MachineGuidL is a mandatory parameter and can't be empty or NULL.", nameof(appInfo));
                }

                // Get the account from the database cache. This shouldn't be an expensive operation
                var account = _accountRepository.Get(accountId, eagerLoading: true);

                // A missing account is reported the same way, as an exception caught by the outer
                // handler. No request is sent.
                if (account == null)
                {
                    throw new InvalidOperationException($"The account with id {accountId} doesn't exist.");
                }

                string userIdHash = account.UserIdHash;

                _logger.Debug($"Create license token operation started (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Started(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                // Looked up by key string alone. The account ownership and token checks follow on
                // the next line.
                var existingKey = _licenseKeyRepository.Get(licenseKey.Key);

                // The cache is reused only if all four conditions hold: the key is stored, it
                // belongs to this account, it has a token, and that token passes IsValid(true).
                // Otherwise the server is asked.
                if (existingKey != null && existingKey.AccountId == accountId && existingKey.HasToken && existingKey.Token.IsValid(true))
                {
                    // Both keys must also agree on HasDynamicLicense and both must carry
                    // product-mode data. A stored key that differs on either point is dropped and
                    // a new token is requested.
                    if (licenseKey.HasDynamicLicense == existingKey.HasDynamicLicense && licenseKey.HasProductModeData && existingKey.HasProductModeData)
                    {
                        _logger.Debug("Create license token operation was skipped, because license token already exists in the database");

                        // A reusable token may still need an upgrade for the caller's
                        // MachineGuidN. If not, the stored key is returned at once as the skipped
                        // outcome.
                        if (existingKey.Token.ShouldUpgrade(appInfo.MachineGuidN))
                        {
                            _logger.Debug("Create license token operation requires a token upgrade before the operation can be completed");
                            ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync TokenUpgradeRequired");

                            // The nested upgrade is called directly, inside the synchronized
                            // access this handler already holds. With canRaiseUpgradedEvent true,
                            // a successful upgrade may add an upgraded event.
                            var tokenUpgradeResult = await UpgradeLicenseTokenAsync(
                                                                account,
                                                                existingKey,
                                                                appInfo.MachineGuidN,
                                                                canRaiseUpgradedEvent: true,
                                                                cancellationToken,
                                                                requestTimeout);

                            if (tokenUpgradeResult.IsSuccess())
                            {
                                // The upgraded key replaces the stored one and is what the skipped
                                // branch below returns.
                                existingKey = tokenUpgradeResult.LicenseKey;
                            }
                            else
                            {
                                // A cancelled upgrade is not logged as a failure, but its fields
                                // are still copied. The caller still sees the cancellation
                                // exception.
                                if (!tokenUpgradeResult.IsCancelled)
                                {
                                    _logger.Warn($"Create license token operation failed, because license token upgrade failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync FailedWithTokenUpgrade(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                                }

                                // All session flags and error fields are copied from the upgrade
                                // result, so a session termination or expiry found during the
                                // upgrade reaches the create caller unchanged.
                                result.UserLoginRequired = tokenUpgradeResult.UserLoginRequired;
                                result.SessionTerminationRequested = tokenUpgradeResult.SessionTerminationRequested;
                                result.SessionTerminationInProgress = tokenUpgradeResult.SessionTerminationInProgress;
                                result.SessionTerminationMessage = tokenUpgradeResult.SessionTerminationMessage;
                                result.SessionExpired = tokenUpgradeResult.SessionExpired;
                                result.Exception = tokenUpgradeResult.Exception;
                                result.ErrorMessage = tokenUpgradeResult.ErrorMessage;
                                result.ErrorReportingAdditionalMessage = tokenUpgradeResult.ErrorReportingAdditionalMessage;

                                return result;
                            }
                        }

                        // Outcome when no server call is made: LicenseKey is the stored, possibly
                        // upgraded, key and no error fields are set.
                        ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Skipped");
                        result.LicenseKey = existingKey;
                        return result;
                    }
                    else
                    {
                        // A key that matched on owner and token but not on dynamic-license flag or
                        // product-mode data is discarded, and a new token is requested from the
                        // server.
                        existingKey = null;
                    }
                }
                else
                {
                    // No stored key, another owner, no token or an invalid token: the cache is not
                    // used and the server is asked.
                    existingKey = null;
                }

                RequestContext requestContext;

                try
                {
                    // May refresh the account session. Its exceptions are sorted by the catch
                    // blocks below, in order from most specific to most general.
                    requestContext = await GetRequestContextForAccountAsync(accountId, requestTimeout, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Debug("Create license token operation was cancelled");
                    ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Cancelled");

                    result.Exception = ex;
                    result.ErrorMessage = "Create license token operation was cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync.Cancelled";

                    return result;
                }
                catch (SessionTerminatedException ex)
                {
                    HandleSessionTerminated(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Create license token", "CreateLicenseTokenAsync");
                    return result;
                }
                catch (SessionExpiredException ex)
                {
                    HandleSessionExpired(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Create license token", "CreateLicenseTokenAsync");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Create license token operation was aborted. Unable to get valid access token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {ex}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync FailedWithMissingAccessToken(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                    result.Exception = ex;
                    result.ErrorMessage = "Create license token operation was aborted.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync.RequestContext";
                    result.UserLoginRequired = true;

                    return result;
                }

                _logger.Debug($"Sending create license token request (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                // The request carries the key string and the app info wrapped in a
                // MessageEnvelope, authorized by the session's access token in requestContext.
                var response = await _apiClient.CreateLicenseTokenAsync(
                                                                new CreateLicenseTokenRequest()
                                                                {
                                                                    LicenseKey = key,
                                                                    AppInfo = MessageEnvelope.Create<WebPortalAppInfo>(appInfo)
                                                                },
                                                                requestContext,
                                                                cancellationToken,
                                                                requestTimeout);

                if (response.IsSuccess())
                {
                    _logger.Debug($"Create license token request succeeded (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Succeeded(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");

                    // The raw token from the response is wrapped with the configured validation
                    // handler. The validity checks below run against that handler.
                    var token = new LicenseToken(response.Content.Token, _config.LicenseTokenValidationHandler);

                    try
                    {
                        // The clock comparison below runs only when validation fails for a
                        // time-related reason. Other validation failures go straight to the
                        // IsValid check that follows.
                        if (token.IsInvalidBecauseOfTimeRelatedIssue())
                        {
                            var clientTimeUtc = DateTime.UtcNow;
                            // Server time comes from the HTTP Date header. If the header is
                            // missing, .Value throws, and the outer catch reports a generic
                            // failure.
                            var serverTimeUtc = response.Headers.Date.Value.UtcDateTime;

                            var timeDifferenceOfClientAndServer = clientTimeUtc - serverTimeUtc;

                            // Compares the skew in minutes. For example, with the client at 12:10,
                            // the server at 12:00 and a 5-minute allowance, |10| > 5 throws
                            // InvalidSystemTimeException. A 3-minute skew passes and falls through
                            // to the IsValid(false) check.
                            if (Math.Abs(timeDifferenceOfClientAndServer.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                            {
                                var timeEvaluationResult = new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, clientTimeUtc, serverTimeUtc);
                                throw new InvalidSystemTimeException($"Invalid system time detected ({timeEvaluationResult})", timeEvaluationResult);
                            }
                        }

                        // The new token is checked with IsValid(false), while the cache check
                        // above uses IsValid(true).
                        if (!token.IsValid(false))
                        {
                            throw new InvalidLicenseTokenException($"The license token validation failed with {token.ValidationResult} error", token.ValidationResult);
                        }
                    }
                    catch (InvalidSystemTimeException tex)
                    {
                        _logger.Warn($"License token validation failed, because invalid system time was detected (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}, {tex.SystemTimeEvaluationResult}). {tex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync FailedWithInvalidSystemTimeDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult}, {tex.SystemTimeEvaluationResult})");

                        result.Exception = tex;
                        result.ErrorMessage = "License token validation failed, because invalid system time detected.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync FailedWithInvalidSystemTimeDetected";
                        
                        var keyToUse = existingKey ?? licenseKey;

                        keyToUse.Token = token;
                        _licenseKeyRepository.AddOrUpdate(keyToUse);

                        result.LicenseKey = keyToUse;

                        return result;
                    }
                    catch (InvalidLicenseTokenException vex)
                    {
                        _logger.Warn($"License token validation failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}). {vex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync ValidationFailed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult})");

                        result.Exception = vex;
                        result.ErrorMessage = "License token validation failed.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync.Validation";
                        
                        return result;
                    }

                    // The validated token is attached to the key object and written through
                    // AddOrUpdate, which inserts or replaces the stored entry for this key.
                    var key2Use = existingKey ?? licenseKey;

                    key2Use.Token = token;
                    _licenseKeyRepository.AddOrUpdate(key2Use);

                    // The created event records the client, the account, the key and the token's
                    // JWT. It is written only on this success path, after the key has been stored.
                    _eventLogRepository.Add(new SoftwareLicenseTokenCreatedEvent(_clientId, account.Id, key2Use.Key, key2Use.Token.Jwt));

                    _logger.Debug($"License token created successfully");
                    result.LicenseKey = key2Use;
                }
                else if (response.IsCancelled)
                {
                    _logger.Debug($"Create license token request cancelled (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Cancelled(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");

                    result.Exception = response.Exception;
                    result.ErrorMessage = "Create license token request cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync.Cancelled";
                }
                else
                {
                    // Non-success responses: only 401 Unauthorized sets UserLoginRequired. Every
                    // other status gives a plain failure wrapping the formatted server error.
                    bool userLoginRequired = false;

                    if (response.HasStatusCode(HttpStatusCode.Unauthorized))
                    {
                        userLoginRequired = true;
                    }

                    _logger.Warn($"Create license token request failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired}). {response.GetFormattedErrorMessage()}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Failed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired})");

                    result.Exception = new FailedRequestException(response.GetFormattedErrorMessage());
                    result.ErrorMessage = "Failed to create license token.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync";
                    result.UserLoginRequired = userLoginRequired;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Debug("Create license token operation was cancelled");
                ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync Cancelled");

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync.Cancelled";
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to create license token (AccountId={accountId}, LicenseKey={key}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync FailedWithException(AccountId={accountId}, LicenseKey={key})");

                result.Exception = ex;
                result.ErrorMessage = "Create license token failed with exception.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.CreateLicenseTokenAsync";
            }

            return result;
        }

        /// <summary>
        /// Same cache short-cut and request-context steps as creation, but it fetches the token for
        /// an existing licence by key and machine GUID. After a successful download it may upgrade
        /// the token at once, and a downloaded event is written only if the token ends up stored
        /// without a failed upgrade.
        /// </summary>
        private async Task<DownloadLicenseTokenResult> DownloadLicenseTokenAsync(
            long accountId,
            LicenseKey licenseKey,
            WebPortalAppInfo appInfo,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default(TimeSpan?))
        {
            DownloadLicenseTokenResult result = new DownloadLicenseTokenResult();

            // Captured before the try so the catch blocks can log it. A null licenseKey would
            // throw here, outside the try.
            string key = licenseKey.Key;

            try
            {
                // Null app info and an empty MachineGuidL are both turned into results by the
                // outer catch, as in the create path.
                if (appInfo == null)
                {
                    throw new ArgumentNullException(nameof(appInfo));
                }

                if (string.IsNullOrEmpty(appInfo.MachineGuidL))
                {
                    throw new ArgumentException("MachineGuidL is a mandatory parameter and can't be empty or NULL.", nameof(appInfo));
                }

                // Get the account from the database cache. This shouldn't be an expensive operation.
                var account = _accountRepository.Get(accountId, eagerLoading: true);

                if (account == null)
                {
                    throw new InvalidOperationException($"The account with id {accountId} doesn't exist.");
                }

                string userIdHash = account.UserIdHash;

                _logger.Debug($"Download license token operation started (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Started(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                var existingKey = _licenseKeyRepository.Get(key);

                // Same four-part reuse condition as creation: the stored key, owned by this
                // account, holding a token that passes IsValid(true).
                if (existingKey != null && existingKey.AccountId == accountId && existingKey.HasToken && existingKey.Token.IsValid(true))
                {
                    // Both keys must agree on the dynamic-license flag and both must carry
                    // product-mode data. Otherwise the stored key is ignored and the token is
                    // downloaded again.
                    if (licenseKey.HasDynamicLicense == existingKey.HasDynamicLicense && licenseKey.HasProductModeData && existingKey.HasProductModeData)
                    {
                        _logger.Debug("Download license token operation was skipped, because license token already exists in the database");

                        if (existingKey.Token.ShouldUpgrade(appInfo.MachineGuidN))
                        {
                            _logger.Debug("Download license token operation requires a token upgrade before the operation can be completed");
                            ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync TokenUpgradeRequired");

                            // Upgrade of the cached token before returning it.
                            // canRaiseUpgradedEvent is true, so the upgrade path may add its own
                            // event.
                            var tokenUpgradeResult = await UpgradeLicenseTokenAsync(
                                                                account,
                                                                existingKey,
                                                                appInfo.MachineGuidN,
                                                                canRaiseUpgradedEvent: true,
                                                                cancellationToken,
                                                                requestTimeout);

                            if (tokenUpgradeResult.IsSuccess())
                            {
                                existingKey = tokenUpgradeResult.LicenseKey;
                            }
                            else
                            {
                                if (!tokenUpgradeResult.IsCancelled)
                                {
                                    _logger.Warn($"Download license token operation failed, because license token upgrade failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithTokenUpgrade(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                                }

                                // Session flags and error fields from the failed upgrade are
                                // copied so the caller can react, for example by logging the user
                                // in again.
                                result.UserLoginRequired = tokenUpgradeResult.UserLoginRequired;
                                result.SessionTerminationRequested = tokenUpgradeResult.SessionTerminationRequested;
                                result.SessionTerminationInProgress = tokenUpgradeResult.SessionTerminationInProgress;
                                result.SessionTerminationMessage = tokenUpgradeResult.SessionTerminationMessage;
                                result.SessionExpired = tokenUpgradeResult.SessionExpired;
                                result.Exception = tokenUpgradeResult.Exception;
                                result.ErrorMessage = tokenUpgradeResult.ErrorMessage;
                                result.ErrorReportingAdditionalMessage = tokenUpgradeResult.ErrorReportingAdditionalMessage;

                                return result;
                            }
                        }

                        // Skipped outcome: the stored or freshly upgraded key is returned without
                        // a download.
                        ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Skipped");
                        result.LicenseKey = existingKey;
                        return result;
                    }
                    else
                    {
                        existingKey = null;
                    }
                }
                else
                {
                    existingKey = null;
                }

                RequestContext requestContext;

                try
                {
                    // Exceptions are sorted the same way as in creation: cancellation,
                    // termination, expiry, then anything else as a missing access token that needs
                    // a login.
                    requestContext = await GetRequestContextForAccountAsync(accountId, requestTimeout, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Debug("Download license token operation was cancelled");
                    ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Cancelled");

                    result.Exception = ex;
                    result.ErrorMessage = "Download license token operation was cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync.Cancelled";

                    return result;
                }
                catch (SessionTerminatedException ex)
                {
                    HandleSessionTerminated(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Download license token", "DownloadLicenseTokenAsync");
                    return result;
                }
                catch (SessionExpiredException ex)
                {
                    HandleSessionExpired(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Download license token", "DownloadLicenseTokenAsync");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Download license token operation was aborted. Unable to get valid access token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {ex}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithMissingAccessToken(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                    result.Exception = ex;
                    result.ErrorMessage = "Download license token operation was aborted.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync.RequestContext";
                    result.UserLoginRequired = true;

                    return result;
                }

                _logger.Debug($"Sending download license token request (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                // The download request needs one machine GUID. MachineGuidN is preferred and
                // MachineGuidL, checked above to be non-empty, is the fallback. For example, N =
                // "" and L = "abc" sends "abc"; N = "xyz" sends "xyz".
                string machineGuidN = appInfo.MachineGuidL;

                if (!string.IsNullOrEmpty(appInfo.MachineGuidN))
                {
                    machineGuidN = appInfo.MachineGuidN;
                }

                // The key and machine GUID go as separate arguments, not in a request body.
                var response = await _apiClient.DownloadLicenseTokenAsync(key, machineGuidN, requestContext, cancellationToken, requestTimeout);

                if (response.IsSuccess())
                {
                    _logger.Debug($"Download license token request succeeded (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Succeeded(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");

                    // The downloaded token is validated with the same time-skew and IsValid(false)
                    // logic as a created token.
                    var token = new LicenseToken(response.Content.Token, _config.LicenseTokenValidationHandler);

                    try
                    {
                        if (token.IsInvalidBecauseOfTimeRelatedIssue())
                        {
                            var clientTimeUtc = DateTime.UtcNow;
                            // Taken from the response's HTTP Date header. A missing header makes
                            // .Value throw, and the outer catch reports that.
                            var serverTimeUtc = response.Headers.Date.Value.UtcDateTime;

                            var timeDifferenceOfClientAndServer = clientTimeUtc - serverTimeUtc;

                            // Client and server times are compared in minutes against
                            // MaxAllowedClockSkew. If the difference is larger, the token counts
                            // as invalid because of the client clock, not the server.
                            if (Math.Abs(timeDifferenceOfClientAndServer.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                            {
                                var timeEvaluationResult = new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, clientTimeUtc, serverTimeUtc);
                                throw new InvalidSystemTimeException($"Invalid system time detected ({timeEvaluationResult})", timeEvaluationResult);
                            }
                        }

                        if (!token.IsValid(false))
                        {
                            throw new InvalidLicenseTokenException($"The license token validation failed with {token.ValidationResult} error", token.ValidationResult);
                        }
                    }
                    catch (InvalidSystemTimeException tex)
                    {
                        _logger.Warn($"License token validation failed, because invalid system time was detected (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}, {tex.SystemTimeEvaluationResult}). {tex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithInvalidSystemTimeDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult}, {tex.SystemTimeEvaluationResult})");

                        result.Exception = tex;
                        result.ErrorMessage = "License token validation failed, because invalid system time detected.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithInvalidSystemTimeDetected";
                        
                        var keyToUse = existingKey ?? licenseKey;

                        keyToUse.Token = token;
                        _licenseKeyRepository.AddOrUpdate(keyToUse);

                        result.LicenseKey = keyToUse;

                        return result;
                    }
                    catch (InvalidLicenseTokenException vex)
                    {
                        _logger.Warn($"License token validation failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}). {vex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync ValidationFailed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult})");

                        result.Exception = vex;
                        result.ErrorMessage = "License token validation failed.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync.Validation";
                        
                        return result;
                    }

                    var key2Use = existingKey ?? licenseKey;

                    // The token is assigned before the upgrade check so that the upgrade overload,
                    // which reads licenseKey.Token, works on the downloaded token.
                    key2Use.Token = token;

                    // This check reads the handler's own _appInfo.MachineGuidN, not the command's
                    // app info used elsewhere in this method.
                    if (key2Use.Token.ShouldUpgrade(_appInfo.MachineGuidN))
                    {
                        // canRaiseUpgradedEvent is false here, so a successful upgrade is recorded
                        // only as the downloaded event below. The upgrade overload stores the
                        // upgraded key itself.
                        var upgradeResult = await UpgradeLicenseTokenAsync(
                            account,
                            key2Use,
                            _appInfo.MachineGuidN,
                            false,
                            cancellationToken,
                            requestTimeout);

                        // On success the upgraded key becomes the result, and the downloaded event
                        // carries the upgraded token's JWT.
                        if (upgradeResult.IsSuccess())
                        {
                            key2Use = upgradeResult.LicenseKey;
                            result.LicenseKey = key2Use;
                        
                            _eventLogRepository.Add(new SoftwareLicenseTokenDownloadedEvent(_clientId, account.Id, result.LicenseKey.Key, result.LicenseKey.Token.Jwt));
                        }
                        else
                        {
                            // A failed or cancelled upgrade leaves LicenseKey unset on the result
                            // and writes no downloaded event. Only the upgrade's session and error
                            // fields are copied.
                            if (!upgradeResult.IsCancelled)
                            {
                                _logger.Warn($"Download license token succeeded, but upgrade license token failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithTokenUpgrade(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                            }

                            result.UserLoginRequired = upgradeResult.UserLoginRequired;
                            result.SessionTerminationRequested = upgradeResult.SessionTerminationRequested;
                            result.SessionTerminationInProgress = upgradeResult.SessionTerminationInProgress;
                            result.SessionTerminationMessage = upgradeResult.SessionTerminationMessage;
                            result.SessionExpired = upgradeResult.SessionExpired;

                            result.Exception = upgradeResult.Exception;
                            result.ErrorMessage = upgradeResult.ErrorMessage;
                            result.ErrorReportingAdditionalMessage = upgradeResult.ErrorReportingAdditionalMessage;
                        }

                    }
                    else
                    {
                        // No upgrade needed: the downloaded token is stored here, and then the
                        // downloaded event is written.
                        _licenseKeyRepository.AddOrUpdate(key2Use);

                        result.LicenseKey = key2Use;

                        _eventLogRepository.Add(new SoftwareLicenseTokenDownloadedEvent(_clientId, account.Id, result.LicenseKey.Key, result.LicenseKey.Token.Jwt));
                    }  
                }
                else if (response.IsCancelled)
                {
                    _logger.Debug($"Download license token request cancelled (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Cancelled(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}), RequestId={response.RequestId})");

                    result.Exception = response.Exception;
                    result.ErrorMessage = "Download license token request cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync.Cancelled";
                }
                else
                {
                    // As in creation, only 401 Unauthorized marks the failure as needing a user
                    // login.
                    bool userLoginRequired = false;

                    if (response.HasStatusCode(HttpStatusCode.Unauthorized))
                    {
                        userLoginRequired = true;
                    }

                    _logger.Warn($"Download license token request failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired}). {response.GetFormattedErrorMessage()}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync Failed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired})");

                    result.Exception = new FailedRequestException(response.GetFormattedErrorMessage());
                    result.ErrorMessage = "Failed to download license token.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync";
                    result.UserLoginRequired = userLoginRequired;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Debug("Download license token operation was cancelled");

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync.Cancelled";
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to download license token (AccountId={accountId}, LicenseKey={key}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync FailedWithException(AccountId={accountId}, LicenseKey={key})");

                result.Exception = ex;
                result.ErrorMessage = "Download license token failed with exception.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.DownloadLicenseTokenAsync";
            }

            return result;
        }

        /// <summary>
        /// Renews the stored token for a key this account owns, or skips the server when the token
        /// cannot or need not be renewed yet. An expired licence is reported without any request. A
        /// 410 Gone response also marks the licence or key as expired.
        /// </summary>
        private async Task<RefreshLicenseTokenResult> RefreshLicenseTokenAsync(
            long accountId,
            string licenseKey,
            TimeSpan? desiredValidTimeOfToken,
            bool forceRefresh,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default(TimeSpan?))
        {
            // No ArgumentNullException can escape: even the empty-key check below is turned into a
            // result by the outer catch.
            var result = new RefreshLicenseTokenResult();

            // Read once, before the try, and used only in log and session-event text in this
            // method.
            TimeSpan? clockSkewTimeSpan = _systemTimeEvaluationService.SystemTimeLastMeasuredClockSkew;

            // Formats seconds to two decimals with the invariant culture, so 3.14159 s becomes
            // "3.14s". An unmeasured skew (null) is shown as "?".
            string clockSkewForLogging = clockSkewTimeSpan != null ? Math.Round(clockSkewTimeSpan.Value.TotalSeconds, 2).
                ToString(CultureInfo.InvariantCulture) + "s" : "?";

            try
            {
                // A null or empty key is rejected with ArgumentNullException in both cases, which
                // the outer catch turns into a failure result.
                if (string.IsNullOrEmpty(licenseKey))
                {
                    throw new ArgumentNullException(nameof(licenseKey));
                }

                // Get the account from the database cache. This shouldn't be an expensive operation.
                var account = _accountRepository.Get(accountId, eagerLoading: true);

                if (account == null)
                {
                    throw new InvalidOperationException($"The account with id {accountId} doesn't exist.");
                }

                string userIdHash = account.UserIdHash;

                _logger.Debug($"Refresh license token operation started (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Started(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging})");

                var existingKey = _licenseKeyRepository.Get(licenseKey);

                // Unlike create and download, refreshing needs an already stored key with a token;
                // a missing one is an error, not a reason to call the server.
                if (existingKey == null || !existingKey.HasToken)
                {
                    throw new InvalidOperationException("The license key with the associated license token doesn't exist.");
                }

                // A key stored for another account is refused with an error, not skipped.
                if (existingKey.AccountId != accountId)
                {
                    throw new InvalidOperationException($"The license key isn't owned by the account {accountId}.");
                }

                var currentTimeUtc = DateTimeOffset.UtcNow;

                // Skips while the token is inside its no-refresh window, with the token's
                // MaxAllowedClockSkew added as slack. For example, at 10:00 with a 5-minute skew
                // and NoRefreshBefore at 10:10, 10:05 < 10:10 and the refresh is skipped. A null
                // NoRefreshBefore becomes MinValue, so this check never skips.
                if (currentTimeUtc + existingKey.Token.MaxAllowedClockSkew < existingKey.Token.NoRefreshBefore().GetValueOrDefault(DateTimeOffset.MinValue))
                {
                    _logger.Debug($"Refresh license token operation was skipped, because token can't be refreshed yet");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Skipped");

                    result.LicenseKey = existingKey;
                    result.SkippedRefresh = true;

                    return result;
                }
                
                // Expiry is judged against the server-corrected time. An expired key returns
                // LicenseOrLicenseKeyExpired with no Exception and no LicenseKey set.
                if (existingKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Debug($"Refresh license token operation was aborted, because license or license key is already expired, ClockSkew={clockSkewForLogging}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync AbortedWithExpiredLicenseOrLicenseKey, ClockSkew={clockSkewForLogging}");

                    result.LicenseOrLicenseKeyExpired = true;

                    return result;
                }
                
                // forceRefresh bypasses only this freshness test. The no-refresh window and the
                // expiry check above still apply to forced refreshes.
                if (!forceRefresh && !existingKey.Token.ShouldRefresh(desiredValidTimeOfToken, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Debug($"Refresh license token operation was skipped, because the token is still valid, ClockSkew={clockSkewForLogging}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Skipped, ClockSkew={clockSkewForLogging}");

                    result.LicenseKey = existingKey;
                    result.SkippedRefresh = true;

                    return result;
                }
                
                RequestContext requestContext;

                try
                {
                    // The debug line marks the point where the refresh needs the network, so
                    // cache-only outcomes can be told apart in logs.
                    _logger.Debug($"Refresh license token operation now starting actual call to GetRequestContextForAccountAsync, ClockSkew={clockSkewForLogging}");

                    requestContext = await GetRequestContextForAccountAsync(accountId, requestTimeout, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Debug($"Refresh license token operation was cancelled, ClockSkew={clockSkewForLogging}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Cancelled, ClockSkew={clockSkewForLogging}");
                    result.Exception = ex;
                    result.ErrorMessage = "Refresh license token operation was cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync.Cancelled";
                    return result;
                }
                catch (SessionTerminatedException ex)
                {
                    HandleSessionTerminated(result, ex, accountId, userIdHash, account.SessionUuid, licenseKey,
                        "Refresh license token", "RefreshLicenseTokenAsync");
                    return result;
                }
                catch (SessionExpiredException ex)
                {
                    HandleSessionExpired(result, ex, accountId, userIdHash, account.SessionUuid, licenseKey,
                        "Refresh license token", "RefreshLicenseTokenAsync");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Refresh license token operation was aborted. Unable to get valid access token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging}). {ex}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync FailedWithMissingAccessToken(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging})");

                    result.Exception = ex;
                    result.ErrorMessage = "Refresh license token was aborted.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync.RequestContext";
                    result.UserLoginRequired = true;

                    return result;
                }

                _logger.Debug($"Sending refresh license token request (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey})");
                // The request sends only the current token's JWT. The server identifies the
                // licence from it.
                var response = await _apiClient.RefreshLicenseTokenAsync(
                                                                new RefreshLicenseTokenRequest()
                                                                { 
                                                                    Token = existingKey.Token.Jwt 
                                                                },
                                                                requestContext,
                                                                cancellationToken,
                                                                requestTimeout);

                if (response.IsSuccess())
                {
                    _logger.Debug($"Refresh license token request succeeded (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, ClockSkew={clockSkewForLogging})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Succeeded(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, ClockSkew={clockSkewForLogging})");

                    var token = new LicenseToken(response.Content.Token, _config.LicenseTokenValidationHandler);

                    try
                    {
                        // Same time-related validation as the other paths. Here a mismatch also
                        // sets LastRefresh, on the line that follows the catch.
                        if (token.IsInvalidBecauseOfTimeRelatedIssue())
                        {
                            var clientTimeUtc = DateTime.UtcNow;
                            var serverTimeUtc = response.Headers.Date.Value.UtcDateTime;

                            var timeDifferenceOfClientAndServer = clientTimeUtc - serverTimeUtc;

                            if (Math.Abs(timeDifferenceOfClientAndServer.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                            {
                                var timeEvaluationResult = new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, clientTimeUtc, serverTimeUtc);
                                throw new InvalidSystemTimeException($"Invalid system time detected ({timeEvaluationResult})", timeEvaluationResult);
                            }
                        }

                        if (!token.IsValid(false))
                        {
                            throw new InvalidLicenseTokenException($"The license token validation failed with {token.ValidationResult} error", token.ValidationResult);
                        }
                    }
                    catch (InvalidSystemTimeException tex)
                    {
                        _logger.Warn($"License token validation failed, because invalid system time was detected (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ValidationError={token.ValidationResult}, {tex.SystemTimeEvaluationResult}). {tex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync FailedWithInvalidSystemTimeDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ValidationError={(int)token.ValidationResult}, {tex.SystemTimeEvaluationResult})");

                        result.Exception = tex;
                        result.ErrorMessage = "License token validation failed, because invalid system time detected.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync FailedWithInvalidSystemTimeDetected";

                        // On a clock mismatch the new token is still stored. LastRefresh is set to
                        // the trusted server time from the evaluation, not the local clock.
                        existingKey.Token = token;
                        existingKey.LastRefresh = tex.SystemTimeEvaluationResult.TrustedServerTimeUtc;
                        _licenseKeyRepository.AddOrUpdate(existingKey);

                        result.LicenseKey = existingKey;

                        return result;
                    }
                    catch (InvalidLicenseTokenException vex)
                    {
                        _logger.Warn($"License token validation failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ValidationError={token.ValidationResult}, ClockSkew={clockSkewForLogging}). {vex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync ValidationFailed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, ValidationError={(int)token.ValidationResult}, ClockSkew={clockSkewForLogging})");

                        result.Exception = vex;
                        result.ErrorMessage = "License token validation failed.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync.Validation";
                        
                        return result;
                    }

                    // Successful refresh: the token is replaced and LastRefresh is set to the
                    // local UTC time before the key is saved.
                    existingKey.Token = token;
                    existingKey.LastRefresh = DateTimeOffset.UtcNow;
                    _licenseKeyRepository.AddOrUpdate(existingKey);

                    // Unlike the other events, the refreshed event records only the key string,
                    // not the token's JWT.
                    _eventLogRepository.Add(new SoftwareLicenseTokenRefreshedEvent(_clientId, account.Id, licenseKey));

                    _logger.Debug($"License token refreshed sucessfully, ClockSkew={clockSkewForLogging}");
                    result.LicenseKey = existingKey;
                }
                else if (response.IsCancelled)
                {
                    _logger.Debug($"Refresh license token request cancelled (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, ClockSkew={clockSkewForLogging})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Cancelled(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, ClockSkew={clockSkewForLogging})");

                    result.Exception = response.Exception;
                    result.ErrorMessage = "Refresh license token request cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync.Cancelled";
                }
                else
                {
                    // The two flags are exclusive: a 410 Gone response marks the licence or key as
                    // expired, and only a non-Gone 401 marks that a login is needed.
                    bool licenseOrLicenseKeyExpired = false;
                    bool userLoginRequired = false;

                    if (response.HasStatusCode(HttpStatusCode.Gone))
                {
                        _logger.Warn($"Refresh license token request failed, because license or license key is already expired (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}). {response.GetFormattedErrorMessage()}, ClockSkew={clockSkewForLogging}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync FailedWithExpiredLicenseOrLicenseKey(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, ClockSkew={clockSkewForLogging})");

                        licenseOrLicenseKeyExpired = true;
                    }
                    else
                    {
                        if (response.HasStatusCode(HttpStatusCode.Unauthorized))
                        {
                            userLoginRequired = true;
                        }

                        _logger.Warn($"Refresh license token request failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired}, ClockSkew={clockSkewForLogging}). {response.GetFormattedErrorMessage()}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync Failed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKey}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired}, ClockSkew={clockSkewForLogging})");
                    }

                    // Every non-success response, including Gone, gets a FailedRequestException
                    // with the server's formatted error. The flags set above are added to it.
                    result.Exception = new FailedRequestException(response.GetFormattedErrorMessage());
                    result.ErrorMessage = "Failed to refresh license token.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync";
                    result.UserLoginRequired = userLoginRequired;
                    result.LicenseOrLicenseKeyExpired = licenseOrLicenseKeyExpired;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Debug($"Refresh license token operation was cancelled, ClockSkew={clockSkewForLogging}");

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync.Cancelled";
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to refresh license token (AccountId={accountId}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync FailedWithException(AccountId={accountId}, LicenseKey={licenseKey}, ClockSkew={clockSkewForLogging})");

                result.Exception = ex;
                result.ErrorMessage = "Refresh license token failed with exception.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.RefreshLicenseTokenAsync";
            }

            return result;
        }

        /// <summary>
        /// Entry used by the upgrade command: it resolves the account and the stored key, then
        /// passes them to the overload that does the work. The try covers only these synchronous
        /// checks, and failures in them come back as a completed failure task.
        /// </summary>
        private Task<UpgradeLicenseTokenResult> UpgradeLicenseTokenAsync(
            long accountId,
            string licenseKey,
            string machineGuidN,
            bool canRaiseUpgradedEvent,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout)
        {
            try
            {
                // Null and empty keys both produce ArgumentNullException, which the catch below
                // turns into a result.
                if (string.IsNullOrEmpty(licenseKey))
                {
                    throw new ArgumentNullException(nameof(licenseKey));
                }

                // Get the account from the database cache. This shouldn't be an expensive operation.
                var account = _accountRepository.Get(accountId, eagerLoading: true);

                if (account == null)
                {
                    throw new InvalidOperationException($"The account with id {accountId} doesn't exist.");
                }

                var existingKey = _licenseKeyRepository.Get(licenseKey);

                // The key must already be stored with a token, and it must belong to this account
                // (checked next). Otherwise the upgrade is refused with an error.
                if (existingKey == null || !existingKey.HasToken)
                {
                    throw new InvalidOperationException("The license key with the associated license token doesn't exist.");
                }

                if (existingKey.AccountId != accountId)
                {
                    throw new InvalidOperationException($"The license key isn't owned by the account {accountId}.");
                }

                // The task is returned without awaiting. Exceptions raised during the upgrade
                // itself are caught inside that overload, not by the catch below.
                return UpgradeLicenseTokenAsync(account, existingKey, machineGuidN, canRaiseUpgradedEvent, cancellationToken, requestTimeout);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to upgrade license token (AccountId={accountId}, LicenseKey={licenseKey}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync FailedWithException(AccountId={accountId}, LicenseKey={licenseKey})");

                // Failure result built without an account context. The log above therefore has no
                // UserId or SessionUUID.
                return Task.FromResult(new UpgradeLicenseTokenResult
                {
                    Exception = ex,
                    ErrorMessage = "Upgrade license token failed with exception.",
                    ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync"
                });
            }
        }

        /// <summary>
        /// Upgrades the license token in the specified license key with the specified parameters.
        /// </summary>
        /// <param name="licenseKey">The license key whose token to upgrade.</param>
        /// <param name="machineGuidN">The new machine GUID.</param>
        private async Task<UpgradeLicenseTokenResult> UpgradeLicenseTokenAsync(
           Account account,
           LicenseKey licenseKey,
           string machineGuidN,
           bool canRaiseUpgradedEvent,
           CancellationToken cancellationToken,
           TimeSpan? requestTimeout)
        {
            // Filled in on every path. The method catches its own exceptions, so callers always
            // receive this object.
            var result = new UpgradeLicenseTokenResult();

            // Captured before the try so the catch blocks can still log account and key details.
            long accountId = account.Id;
            string userIdHash = account.UserIdHash;
            string key = licenseKey.Key;

            try
            {
                _logger.Debug($"Upgrade license token operation started (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Started(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                // The current token supplies Jti for the request and decides ShouldUpgrade, and it
                // is replaced by the server's token on success.
                LicenseToken token = licenseKey.Token;

                // An expired licence or key is not upgraded. The result still holds the key and
                // SkippedUpgrade, so callers get the key back unchanged.
                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Debug($"Upgrade license token operation was skipped, because license or license key is already expired");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync SkippedWithExpiredLicenseOrLicenseKey");

                    result.LicenseKey = licenseKey;
                    result.SkippedUpgrade = true;

                    return result;
                }

                // No upgrade is needed for this machine GUID, so nothing is sent and the key comes
                // back with SkippedUpgrade.
                if (!token.ShouldUpgrade(machineGuidN))
                {
                    _logger.Debug($"Upgrade license token operation was skipped, because token shouldn't be upgraded.");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Skipped");

                    result.LicenseKey = licenseKey;
                    result.SkippedUpgrade = true;

                    return result;
                }

                RequestContext requestContext;

                try
                {
                    // Session problems are sorted as in the other workers, so a nested upgrade
                    // passes session termination or expiry up to the create and download callers.
                    requestContext = await GetRequestContextForAccountAsync(accountId, requestTimeout, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Debug("Upgrade license token operation was cancelled");
                    ErrorReporting.AddSessionEvent("WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Cancelled");

                    result.Exception = ex;
                    result.ErrorMessage = "Upgrade license token operation was cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync.Cancelled";

                    return result;
                }
                catch (SessionTerminatedException ex)
                {
                    HandleSessionTerminated(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Upgrade license token", "UpgradeLicenseTokenAsync");
                    return result;
                }
                catch (SessionExpiredException ex)
                {
                    HandleSessionExpired(result, ex, accountId, userIdHash, account.SessionUuid, key,
                        "Upgrade license token", "UpgradeLicenseTokenAsync");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Upgrade license token operation was aborted. Unable to get valid access token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {ex}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync FailedWithMissingAccessToken(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                    result.Exception = ex;
                    result.ErrorMessage = "Upgrade license token was aborted.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync.RequestContext";
                    result.UserLoginRequired = true;

                    return result;
                }

                _logger.Debug($"Sending upgrade license token request (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");
                // The request identifies the current token by its Jti and names the target machine
                // GUID.
                var response = await _apiClient.UpgradeLicenseTokenAsync(key, token.Jti(), machineGuidN, requestContext, cancellationToken, requestTimeout);

                if (response.IsSuccess())
                {
                    _logger.Debug($"Upgrade license token request succeeded (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Succeeded(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");

                    // The server's token replaces the local variable and is validated with the
                    // configured handler.
                    token = new Models.LicenseToken(response.Content.Token, _config.LicenseTokenValidationHandler);

                    try
                    {
                        if (token.IsInvalidBecauseOfTimeRelatedIssue())
                        {
                            var clientTimeUtc = DateTime.UtcNow;
                            // Server time comes from the HTTP Date header of this upgrade
                            // response.
                            var serverTimeUtc = response.Headers.Date.Value.UtcDateTime;

                            var timeDifferenceOfClientAndServer = clientTimeUtc - serverTimeUtc;

                            // Compared in minutes against MaxAllowedClockSkew. If the difference
                            // is larger, an InvalidSystemTimeException is thrown and caught just
                            // below.
                            if (Math.Abs(timeDifferenceOfClientAndServer.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                            {
                                var timeEvaluationResult = new SystemTimeEvaluationResult(SystemTimeEvaluationStatusCode.TrustedTimeMismatch, clientTimeUtc, serverTimeUtc);
                                throw new InvalidSystemTimeException($"Invalid system time detected ({timeEvaluationResult})", timeEvaluationResult);
                            }
                        }

                        // Unlike create, download and refresh, an upgraded token is checked with
                        // IsValid(true).
                        if (!token.IsValid(true))
                        {
                            throw new InvalidLicenseTokenException($"The license token validation failed with {token.ValidationResult} error", token.ValidationResult);
                        }
                    }
                    catch (InvalidSystemTimeException tex)
                    {
                        _logger.Warn($"License token validation failed, because invalid system time was detected (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}, {tex.SystemTimeEvaluationResult}). {tex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync FailedWithInvalidSystemTimeDetected(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult}, {tex.SystemTimeEvaluationResult})");

                        result.Exception = tex;
                        result.ErrorMessage = "License token validation failed, because invalid system time detected.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync FailedWithInvalidSystemTimeDetected";

                        // On a clock mismatch the upgraded token is still stored on the key and
                        // returned with the exception.
                        licenseKey.Token = token;
                        _licenseKeyRepository.AddOrUpdate(licenseKey);

                        result.LicenseKey = licenseKey;

                        return result;
                    }
                    catch (InvalidLicenseTokenException vex)
                    {
                        _logger.Warn($"License token validation failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={token.ValidationResult}). {vex}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync ValidationFailed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, ValidationError={(int)token.ValidationResult})");

                        result.Exception = vex;
                        result.ErrorMessage = "License token validation failed.";
                        result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync.Validation";

                        return result;
                    }

                    // The upgraded token is stored whether or not an event is written below.
                    licenseKey.Token = token;
                    _licenseKeyRepository.AddOrUpdate(licenseKey);

                    // An event is written only if the token stays valid for at least one more
                    // minute. For example, a token expiring 30 seconds from now counts as expired
                    // here. IsExpired returning null is also treated as expired, so no event is
                    // written then.
                    DateTimeOffset minimumExpiration = DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(1));
                    bool? isExpired = token.IsExpired(minimumExpiration);
                    bool connectionExpired = isExpired.GetValueOrDefault(true);

                    // Both conditions must hold: the caller allowed the event and the new token
                    // does not expire within the next minute.
                    if (canRaiseUpgradedEvent && !connectionExpired)
                    {
                        _eventLogRepository.Add(new SoftwareLicenseTokenUpgradedEvent(_clientId, account.Id, key, token.Jwt));
                    }

                    result.LicenseKey = licenseKey;
                }
                else if (response.IsCancelled)
                {
                    _logger.Debug($"Upgrade license token request cancelled (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Cancelled(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId})");

                    result.Exception = response.Exception;
                    result.ErrorMessage = "Upgrade license token request cancelled.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync.Cancelled";
                }
                else
                {
                    // Only 401 Unauthorized asks for a new login. Every other failure status gives
                    // a plain request failure.
                    bool userLoginRequired = false;

                    if (response.HasStatusCode(HttpStatusCode.Unauthorized))
                    {
                        userLoginRequired = true;
                    }

                    _logger.Warn($"Upgrade license token request failed (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired}). {response.GetFormattedErrorMessage()}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync Failed(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}, RequestId={response.RequestId}, UserLoginRequired={userLoginRequired})");

                    result.Exception = new FailedRequestException(response.GetFormattedErrorMessage());
                    result.ErrorMessage = "Failed to upgrade license token.";
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync";
                    result.UserLoginRequired = userLoginRequired;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.Debug("Upgrade license token operation was cancelled");

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync.Cancelled";
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to upgrade license token (AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync FailedWithException(AccountId={accountId}, UserId={userIdHash}, SessionUUID={account.SessionUuid}, LicenseKey={key})");

                result.Exception = ex;
                result.ErrorMessage = "Upgrade license token failed with exception.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.LicenseCommandHandler.UpgradeLicenseTokenAsync";
            }

            return result;
        }

        /// <summary>
        /// Convenience overload that asks for an access token valid for at least five more minutes.
        /// </summary>
        private Task<RequestContext> GetRequestContextForAccountAsync(
            long accountId,
            TimeSpan? requestTimeout,
            CancellationToken cancellationToken)
        {
            return GetRequestContextForAccountAsync(accountId, requestTimeout, cancellationToken, desiredValidTimeOfAccessToken: TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Builds the bearer context for one request after making sure the account's session can
        /// supply a fresh enough access token. Every failure is thrown rather than returned, so
        /// each calling worker sorts it in its own catch blocks.
        /// </summary>
        private async Task<RequestContext> GetRequestContextForAccountAsync(
            long accountId,
            TimeSpan? requestTimeout,
            CancellationToken cancellationToken,
            TimeSpan desiredValidTimeOfAccessToken)
        {
            // Get the account from the database cache. This shouldn't be an expensive operation.
            var account = _accountRepository.Get(accountId, eagerLoading: true);

            // The account is loaded again here, so this helper needs only the id and can be called
            // from any worker.
            if (account == null)
            {
                throw new InvalidOperationException($"The account doesn't exist (AccountId={accountId})");
            }

            // An account without a session cannot authorize a request. The
            // InvalidOperationException ends up in the callers' generic catch, which sets
            // UserLoginRequired.
            if (!account.HasSession)
            {
                throw new InvalidOperationException($"The account doesn't have an active session (AccountId={accountId}, UserId={account.UserIdHash})");
            }

            // Stops early only when the access token has expired and the refresh token is known to
            // be invalid. If that state is unknown (null), it counts as valid and a refresh is
            // tried.
            if (account.Session.IsAccessTokenExpired())
            {
                if (account.Session.IsRefreshTokenInvalid.GetValueOrDefault(false))
                {
                    throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={accountId}, UserId={account.UserIdHash})");
                }
            }

            // forceRefresh is false, so the helper is only asked to make sure the access token
            // stays valid for desiredValidTimeOfAccessToken.
            var refreshResult = await _refreshSessionHelper.RefreshSessionAsync(account.Session.Id, requestTimeout, desiredValidTimeOfAccessToken, forceRefresh: false, cancellationToken);

            // A result that reports success but was cancelled is still treated as a failure, and
            // its exception is thrown below.
            if (refreshResult.IsSuccess() && !refreshResult.IsCancelled)
            {
                return new RequestContext(refreshResult.Session.AccessToken);
            }

            // The refresh result's exception is rethrown as it is, so callers can tell
            // cancellation, session termination, session expiry and other failures apart by type.
            throw refreshResult.Exception;
        }

        /// <summary>
        /// Maps a server-side session termination onto any authenticated result type. The caller
        /// still returns the result itself.
        /// </summary>
        private void HandleSessionTerminated(
            AuthenticatedCommandResult result,
            SessionTerminatedException ex,
            long accountId,
            string userIdHash,
            string sessionUuid,
            string licenseKey,
            string operationName,
            string callerMethodName)
        {
            // A null termination message is printed as empty text in logs, but the result below
            // receives the original value, which may be null.
            string terminationMessage = ex.TerminationMessage ?? "";
            // The key part of the log text is left out when no key is given. For example, key "K1"
            // adds ", LicenseKey=K1".
            string licenseKeySuffix = licenseKey != null ? $", LicenseKey={licenseKey}" : "";

            _logger.Warn($"{operationName} operation was aborted. Session was terminated by the server (AccountId={accountId}, UserId={userIdHash}, SessionId={ex.SessionId}, SessionUUID={sessionUuid}{licenseKeySuffix}, IsTerminationAlreadyInProgress={ex.IsTerminationAlreadyInProgress}, TerminationMessage={terminationMessage}). {ex}");
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.{callerMethodName} FailedWithSessionTerminated(AccountId={accountId}, UserId={userIdHash}, SessionId={ex.SessionId}, SessionUUID={sessionUuid}{licenseKeySuffix}, IsTerminationAlreadyInProgress={ex.IsTerminationAlreadyInProgress}, TerminationMessage={terminationMessage})");

            result.Exception = ex;
            result.ErrorMessage = $"{operationName} operation was aborted. Session was terminated by the server.";
            result.ErrorReportingAdditionalMessage = $"WebPortalClient.LicenseCommandHandler.{callerMethodName}.RequestContext SessionTerminated";
            // Termination always asks for a new login and marks termination as requested.
            // SessionTerminationInProgress tells whether the server was already ending the
            // session.
            result.UserLoginRequired = true;
            result.SessionTerminationRequested = true;
            result.SessionTerminationInProgress = ex.IsTerminationAlreadyInProgress;
            result.SessionTerminationMessage = ex.TerminationMessage;
        }

        /// <summary>
        /// Maps a session that can no longer be refreshed onto the result. It works like the
        /// termination helper but carries no termination message.
        /// </summary>
        private void HandleSessionExpired(
            AuthenticatedCommandResult result,
            SessionExpiredException ex,
            long accountId,
            string userIdHash,
            string sessionUuid,
            string licenseKey,
            string operationName,
            string callerMethodName)
        {
            // The key part of the log text appears only when a key string is given.
            string licenseKeySuffix = licenseKey != null ? $", LicenseKey={licenseKey}" : "";

            _logger.Warn($"{operationName} operation was aborted. Session expired and can't be refreshed anymore (AccountId={accountId}, UserId={userIdHash}, SessionId={ex.SessionId}, SessionUUID={sessionUuid}{licenseKeySuffix}). {ex}");
            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseCommandHandler.{callerMethodName} FailedWithSessionExpired(AccountId={accountId}, UserId={userIdHash}, SessionId={ex.SessionId}, SessionUUID={sessionUuid}{licenseKeySuffix})");

            result.Exception = ex;
            result.ErrorMessage = $"{operationName} operation was aborted. Session expired and can't be refreshed anymore.";
            result.ErrorReportingAdditionalMessage = $"WebPortalClient.LicenseCommandHandler.{callerMethodName}.RequestContext SessionExpired";
            // Expiry always sets both UserLoginRequired and SessionExpired. The termination fields
            // are left untouched.
            result.UserLoginRequired = true;
            result.SessionExpired = true;
        }
    }
}
