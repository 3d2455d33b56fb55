/*
 * Creates cloud operations, reads the status of configured cloud operations and reads the total
 * credits for a license serial through the portal API client. The public overloads delegate to
 * private Execute…Async and …InternalAsync pairs. Each internal method loads the active account,
 * gets a request context from GetRequestContextAsync, which refreshes the session through
 * SessionService, then sends one API call and maps the outcome onto a result object. Apart from
 * argument checks, failures are reported through the result rather than thrown. A 401 reply makes
 * the internal method call itself once more with retry disabled and a forced session refresh.
 * Failures are logged, recorded as session events and statistics, and raised through ClientError,
 * while the credits path shares one instance flag that stops repeated failures from being reported
 * again until a success clears it.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Models;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;

namespace Welnodor.WebPortalClient.Services;

/// <inheritdoc />
internal sealed class CloudOperationsService
    : ICloudOperationsService
{
    private readonly ILogger _logger;
    private readonly IWebPortalConfig _config;
    /// <summary>
    /// Both repositories are read from the provider once, in the constructor, and kept for the
    /// lifetime of the service.
    /// </summary>
    private readonly AccountRepository _accountRepository;
    private readonly LicenseContextRepository _licenseContextRepository;
    private readonly SessionService _sessionService;
    /// <summary>
    /// Besides the API calls, this client exposes the ContextProvider that GetRequestContextAsync
    /// uses to turn a refreshed session id into a request context.
    /// </summary>
    private readonly Api.WebPortal.WebPortalApiClient _apiClient;
    private readonly WebPortalAppInfo _appInfo;
    /// <summary>
    /// Shared by every credits call on this instance. The first credits failure sets it, and later
    /// failures then skip logging, statistics, session events and ClientError. A successful credits
    /// reply clears it, so the next failure is reported again.
    /// </summary>
    private bool _executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="CloudOperationsService"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="config">The client configuration.</param>
    /// <param name="appInfo">Web Portal application information.</param>
    /// <param name="provider">Database repository provider.</param>
    /// <param name="sessionService">The session service.</param>
    /// <param name="apiClient">The Web Portal API client.</param>
    public CloudOperationsService(
        ILogger logger,
        IWebPortalConfig config,
        WebPortalAppInfo appInfo,
        IRepositoryProvider provider,
        SessionService sessionService,
        Api.WebPortal.WebPortalApiClient apiClient)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
        // The provider is dereferenced directly, unlike the other arguments, which are checked for
        // null with ArgumentNullException.
        _accountRepository = provider.AccountRepository;
        _licenseContextRepository = provider.LicenseContextRepository;
        _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    /// <inheritdoc />
    public event EventHandler<ClientErrorEventArgs>? ClientError;

    /// <summary>
    /// Triggers an init cloud operation.
    /// 
    /// The result is returned asynchronously.
    /// </summary>
    /// <param name="operationId">The operation id.</param>
    /// <param name="unitCount">The number of units.</param>
    /// <param name="client">The client.</param>
    /// <param name="useCaseId">The startup ID, i.e. identifier on how user started DentalCAD</param>
    /// <param name="requestReason">The reason why the Web Portal CloudOperations Create endpoint is called.</param>
    /// <returns>
    /// The task object representing the asynchronous operation.
    /// </returns>
    public Task<CreateCloudOperationResult> CreateOperationAsync(
        string operationId,
        int unitCount = 1,
        string client = "CloudRPC",
        string useCaseId = "",
        string requestReason = ""
        )
    {
        // Passing CancellationToken.None means a call through this overload cannot be cancelled.
        // It defaults to one unit and to the client name "CloudRPC".
        return CreateOperationAsync(operationId, unitCount, client, useCaseId, requestReason, CancellationToken.None);
    }

    /// <inheritdoc />
    public Task<CreateCloudOperationResult> CreateOperationAsync(
        string operationId,
        string client,
        string useCaseId,
        string requestReason,
        CancellationToken cancellationToken
        )
    {
        // This overload has no unit count and always requests exactly one unit. The first attempt
        // does not force a session refresh and allows one retry after a 401 reply.
        return ExecuteCreateOperationAsync(operationId, 1, client, useCaseId, requestReason, true, false, cancellationToken);
    }

    /// <inheritdoc />
    public Task<CreateCloudOperationResult> CreateOperationAsync(
        string operationId,
        int unitCount,
        string client,
        string useCaseId,
        string requestReason,
        CancellationToken cancellationToken)
    {
        // Same entry point as above but with a caller-supplied unit count. Values of zero or less
        // are raised to 1 further down.
        return ExecuteCreateOperationAsync(operationId, unitCount, client, useCaseId, requestReason, true, false, cancellationToken);
    }

    /// <summary>
    /// Gets the status of configured cloud operations.
    /// 
    /// The result is returned asynchronously.
    /// </summary>
    /// <returns>
    /// The task object representing the asynchronous operation.
    /// </returns>
    public Task<CloudOperationStatusResult> GetStatusAsync()
    {
        // Uncancellable convenience form of the token overload below.
        return GetStatusAsync(CancellationToken.None);
    }

    /// <inheritdoc />
    public Task<CloudOperationStatusResult> GetStatusAsync(
        CancellationToken cancellationToken)
    {
        // The first attempt does not force a session refresh and may retry once on 401.
        return ExecuteGetStatusAsync(true, false, cancellationToken);
    }

    /// <inheritdoc />
    public Task<TotalCreditsResult> GetTotalCreditsAsync(string serial, CancellationToken cancellationToken)
    {
        // The serial is passed through unchanged. A null or empty serial faults the returned task
        // with ArgumentNullException, because the check runs inside the async internal method.
        return ExecuteGetTotalCreditsAsync(serial, true, false, cancellationToken);
    }

    /// <inheritdoc />
    public Task<TotalCreditsResult> GetTotalCreditsAsync(
        CancellationToken cancellationToken)
    {
        string license;
        // The license is chosen the same way as in the create and status paths: the first software
        // license key when the software license module is enabled, otherwise the first dongle
        // license.
        if (_config.IsSoftwareLicenseModuleEnabled)
        {
            license = _appInfo.GetFirstSoftwareLicenseKey();
        }
        else
        {
            license = _appInfo.GetFirstDongleLicense();
        }

        return GetTotalCreditsAsync(license, cancellationToken);
    }

    /// <summary>
    /// Thin async wrapper that only awaits the internal method. ConfigureAwait(false) keeps the
    /// continuation off the caller's synchronization context.
    /// </summary>
    private async Task<CreateCloudOperationResult> ExecuteCreateOperationAsync(
        string operationId,
        int unitCount,
        string client,
        string useCaseId,
        string requestReason,
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        return await ExecuteCreateOperationInternalAsync(
            operationId,
            unitCount,
            client,
            useCaseId,
            requestReason,
            retryOnUnauthorized,
            forceRefresh,
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// retryOnUnauthorized allows one recursive retry after a 401 reply, and forceRefresh is passed
    /// on to the session refresh. The public overloads start with true/false, and the retry uses
    /// false/true, so at most two attempts happen per call.
    /// </summary>
    private async Task<CreateCloudOperationResult> ExecuteCreateOperationInternalAsync(
        string operationId,
        int unitCount,
        string client,
        string useCaseId,
        string requestReason,
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // These checks throw inside an async method, so the caller sees the exception only when
        // awaiting the task. An empty string is rejected the same way as null.
        if (string.IsNullOrEmpty(operationId)) throw new ArgumentNullException(nameof(operationId));
        if (string.IsNullOrEmpty(client)) throw new ArgumentNullException(nameof(client));
        // Non-positive counts are coerced rather than rejected. For example, a unitCount of 0 or
        // -3 is sent as 1, and the coerced value is also the one stored on the result.
        if (unitCount <= 0)
        {
            unitCount = 1;
        }

        // The inputs are copied onto the result first, so every return path below, including early
        // aborts, carries them back to the caller.
        var result = new CreateCloudOperationResult();
        result.OperationId = operationId;
        result.UnitCount = unitCount;
        result.RequestReason = requestReason;
        result.UseCaseId = useCaseId;
        string license;
        if (_config.IsSoftwareLicenseModuleEnabled)
        {
            license = _appInfo.GetFirstSoftwareLicenseKey();
        }
        else
        {
            license = _appInfo.GetFirstDongleLicense();
        }

        string licenseCheckData;
        // Missing license check data does not stop the request. A null value or a thrown exception
        // both end in an empty string, so the request field is never null.
        try
        {
            licenseCheckData = _config.GetLicenseCheckData();

            if (string.IsNullOrEmpty(licenseCheckData))
            {
                licenseCheckData = "";
            }
        }
        catch (Exception exceptLicenseCheckData)
        {
            _logger.Warn($"License check data for create cloud operation could not be resolved (OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestReason={requestReason}). {exceptLicenseCheckData}");
            ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsync GetLicenseCheckDataFailedWithException(OperationId={operationId}, UnitCount={unitCount}, License={license}, ExceptionMessage=\"{ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exceptLicenseCheckData)}\")", false, requestReason: requestReason);

            licenseCheckData = "";
        }

        Account? account;
        WebPortalRequestContext requestContext;
        try
        {
            // A missing active account becomes an InvalidOperationException, which the general
            // catch below turns into an aborted result that asks for login.
            if (!_accountRepository.TryGetActiveAccount(out account, true)) throw new InvalidOperationException("Active account required");

            // On the retry pass forceRefresh is true, so GetRequestContextAsync demands a usable
            // refresh token and forces a new access token.
            requestContext = await GetRequestContextAsync(account!, forceRefresh, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException exceptCanceled)
        {
            _logger.Debug($"Create cloud operation was cancelled (OperationId={operationId}, UnitCount={unitCount}, License={license})");
            ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsyncCancelledWhileGetRequestContextAsync(OperationId={operationId}, UnitCount={unitCount}, License={license})", false, requestReason: requestReason);
            result.Exception = exceptCanceled;
            return result;
        }
        catch (Exception exceptRequestContext)
        {
            _logger.Warn($"Create cloud operation was aborted. Unable to get valid access token (OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestReason={requestReason}). {exceptRequestContext}");
            ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsyncFailedWhileGetRequestContextAsync(OperationId={operationId}, UnitCount={unitCount}, License={license}, ExceptionMessage=\"{ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exceptRequestContext)}\")", false, requestReason: requestReason);
            result.Exception = new CreateCloudOperationAbortedException($"Create cloud operation was aborted. Unable to get valid access token (OperationId={operationId}, UnitCount={unitCount}, License={license}).", exceptRequestContext);
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.CreateOperationAsync.RequestContext";
            result.UserLoginRequired = true; // for safety, we show the login if something goes wrong
            return result;
        }

        // NOTE Do not log any user related information here
        var userIdHash = account!.UserIdHash;
        // The request build, the API call and the reply mapping share one try block. An exception
        // from any of them lands in the catch at the end, which stores it on the result and raises
        // ClientError.
        try
        {
            // The product mode from app info wins when it is non-blank. Otherwise it comes from
            // the account's stored license context, or is empty.
            var productMode = GetProductModeForAppAndAccount(account);

            var request = new CreateCloudOperationRequest
            {
                Client = client,
                Operation = operationId,
                UnitCount = unitCount,
                License = license,
                LicenseCheckData = licenseCheckData,
                ApplicationVersion = new AppVersion
                {
                    ApplicationName = _config.ApplicationName,
                    ApplicationVersion = _config.ApplicationVersion.ToString(),
                    ApplicationCID = _config.ApplicationCID,
                    ApplicationBranch = _config.ApplicationBranch,
                    VendorProductName = _config.VendorProductName,
                    VendorProductVersion = _config.VendorProductVersion,
                    ProductMode = productMode
                }
            };
            var reply = await _apiClient.CreateCloudOperationAsync(
                request,
                requestContext,
                useCaseId,
                requestReason,
                cancellationToken
                ).ConfigureAwait(continueOnCapturedContext: false);

            // On success the content is assumed to be present, and its Uuid becomes OperationUuid.
            // Exception stays unset, so callers can test it for null.
            if (reply.IsSuccess())
            {
                _logger.Debug($"Create cloud operation request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestId={reply.RequestId})");
                ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestId={reply.RequestId})", false, requestReason: requestReason);
                result.OperationUuid = reply.Content!.Uuid;
                result.StatusCode = reply.StatusCode;
            }
            else
            {
                // Trace of a revoked token: the first call (retry=true, force=false) gets 401 and
                // recurses with retry=false and force=true. If that second call also gets 401, it
                // falls through here and sets UserLoginRequired instead of recursing again.
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized) && retryOnUnauthorized)
                {
                    // the access token might be revoked, we need to refresh it and also
                    // the effective license and cloud information needs to be re-checked
                    // so the Web Portal API response is not outdated
                    return await ExecuteCreateOperationInternalAsync(
                        operationId,
                        unitCount,
                        client,
                        useCaseId,
                        requestReason,
                        retryOnUnauthorized: false,
                        forceRefresh: true,
                        cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                // The formatted error message gets the operation context appended, so the stored
                // exception identifies which operation failed.
                result.Exception = new FailedRequestException(
                    reply.GetFormattedErrorMessage(true, new string[]
                    {
                        $"OperationId={operationId}",
                        $"RequestReason={requestReason}",
                        $"UseCaseId={useCaseId}",
                        $"UnitCount={unitCount}"
                    }),
                    reply.Exception);
                result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;
                result.StatusCode = reply.StatusCode;
                // Only non-cancelled replies with 402 or 429 are classified. For example, a 429
                // whose message the helper classifies as quota gives QuotaExceeded=true and
                // RateLimited=false, any other 429 gives RateLimited=true, and a 402 not
                // classified as quota leaves both false.
                if (!reply.IsCancelled)
                {
                    if (reply.HasStatusCode(HttpStatusCode.PaymentRequired) || reply.HasStatusCode(HttpStatusCode.TooManyRequests))
                    {
                        result.QuotaExceeded = CloudOperationErrorResponseHelper.IsQuotaExceeded(reply.StatusCode, reply.ErrorMessage);
                        result.RateLimited = reply.HasStatusCode(HttpStatusCode.TooManyRequests) && !result.QuotaExceeded;
                    }
                }

                // Reached with 401 only when the retry was already used or disabled, so the caller
                // is told to log in again.
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized))
                {
                    result.UserLoginRequired = true;
                }
                // Cancelled replies return before any warning, statistic, session event or
                // ClientError. The exception and status code are already set on the result.
                if (reply.IsCancelled)
                {
                    _logger.Debug($"Create cloud operation was cancelled (OperationId={operationId}, UnitCount={unitCount}, License={license})");
                    return result;
                }

                EventHandler<ClientErrorEventArgs>? handler;
                // Quota, rate limit and generic failures each get their own warning, statistics
                // key and session event. The first two also pass two extra flags to
                // ClientErrorEventArgs, (true, true) for quota and (true, false) for rate
                // limiting.
                if (result.QuotaExceeded)
                {
                    _logger.Warn($"Create cloud operation request failed with QuotaExceeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, QuotaExceeded={result.QuotaExceeded}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(includeException: true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_CreateOperation_RequestQuotaExceeded");
                    ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationFailedWithQuotaExceeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, QuotaExceeded={result.QuotaExceeded}, RequestId={reply.RequestId})", false, requestReason: requestReason);
                    // The delegate is copied to a local so the null check and the invoke see the
                    // same subscriber list.
                    handler = ClientError;
                    handler?.Invoke(this, new ClientErrorEventArgs(false, $"Create cloud operation failed with QuotaExceeded(OperationId={operationId}, UnitCount={unitCount}, RequestReason={requestReason}).", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId, true, true));
                }
                else if (result.RateLimited)
                {
                    _logger.Warn($"Create cloud operation request failed with RateLimited (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, RateLimited={result.RateLimited}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(includeException: true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_CreateOperation_RequestRateLimited");
                    ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationFailedWithRateLimited(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, RateLimited={result.RateLimited}, RequestId={reply.RequestId})", false, requestReason: requestReason);
                    handler = ClientError;
                    handler?.Invoke(this, new ClientErrorEventArgs(false, $"Create cloud operation failed with RateLimited(OperationId={operationId}, UnitCount={unitCount}, RequestReason={requestReason}).", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId, true, false));
                }
                else
                {
                    _logger.Warn($"Create cloud operation request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, QuotaExceeded={result.QuotaExceeded}, RateLimited={result.RateLimited}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(includeException: true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_CreateOperation_Request");
                    ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsyncFailed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license}, QuotaExceeded={result.QuotaExceeded}, RateLimited={result.RateLimited}, RequestId={reply.RequestId})", false, requestReason: requestReason);
                    handler = ClientError;
                    handler?.Invoke(this, new ClientErrorEventArgs(false, $"Create cloud operation failed (OperationId={operationId}, UnitCount={unitCount}, RequestReason={requestReason}).", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId));
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to create cloud operation (OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestReason={requestReason}). {exception}");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_CreateOperation_RequestException");
            ErrorReporting.AddSessionEventForDentalCADRPC($"WebPortalClient.CloudOperationsService.CreateOperationAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, UnitCount={unitCount}, License={license})", false, requestReason: requestReason);
            result.Exception = exception;
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.CreateOperationAsync FailedWithException";
            EventHandler<ClientErrorEventArgs>? handler = ClientError;
            handler?.Invoke(this, new ClientErrorEventArgs(false, $"Create cloud operation failed (OperationId={operationId}, UnitCount={unitCount}, License={license}, RequestReason={requestReason}).", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId));
        }

        // Success, handled failure and caught exception all return the same result object. Only
        // the retry and the cancelled or aborted paths return earlier.
        return result;
    }

    /// <summary>
    /// Same thin wrapper shape as the create path, with no arguments to validate.
    /// </summary>
    private async Task<CloudOperationStatusResult> ExecuteGetStatusAsync(
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken
    )
    {
        return await ExecuteGetStatusInternalAsync(
            retryOnUnauthorized,
            forceRefresh,
            cancellationToken
        ).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Mirrors the create flow: request context, one API call, a single 401 retry with forced
    /// refresh, and the same catch ordering. Session events here use AddSessionEvent rather than
    /// the RPC variant.
    /// </summary>
    private async Task<CloudOperationStatusResult> ExecuteGetStatusInternalAsync(
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken
    )
    {
        var result = new CloudOperationStatusResult();

        Account? account;
        WebPortalRequestContext requestContext;
        try
        {
            // A missing active account is thrown and turned into an aborted result with
            // UserLoginRequired set, in the catch below.
            if (!_accountRepository.TryGetActiveAccount(out account, true)) throw new InvalidOperationException("Active account required");

            requestContext = await GetRequestContextAsync(account!, forceRefresh, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException exceptCanceled)
        {
            _logger.Debug("Get cloud operation status was cancelled");
            result.Exception = exceptCanceled;
            return result;
        }
        catch (Exception exceptRequestContext)
        {
            _logger.Warn($"Get cloud operation status was aborted. Unable to get valid access token. {exceptRequestContext}");
            result.Exception = new GetCloudOperationStatusAbortedException("Get cloud operation status was aborted. Unable to get valid access token.", exceptRequestContext);
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.GetStatusAsync.RequestContext";
            result.UserLoginRequired = true; // for safety, we show the login if something goes wrong
            return result;
        }

        // NOTE Do not log any user related information here
        var userIdHash = account!.UserIdHash;
        // Initialized before the try so the catch block can log it even if the failure happens
        // before a license is chosen.
        string license = "";
        try
        {
            // The product mode is resolved before the license. An exception here skips license
            // selection and is reported with an empty license.
            string productMode = GetProductModeForAppAndAccount(account);

            if (_config.IsSoftwareLicenseModuleEnabled)
            {
                license = _appInfo.GetFirstSoftwareLicenseKey();
            }
            else
            {
                license = _appInfo.GetFirstDongleLicense();
            }
            // Unlike the create call, the application details are passed as separate arguments
            // rather than as a request object.
            var reply = await _apiClient.GetCloudOperationStatusAsync(
                _config.ApplicationName,
                _config.ApplicationVersion.ToString(),
                _config.ApplicationCID,
                _config.ApplicationBranch,
                _config.VendorProductName,
                _config.VendorProductVersion,
                productMode,
                license,
                requestContext,
                cancellationToken
            ).ConfigureAwait(continueOnCapturedContext: false);

            if (reply.IsSuccess())
            {
                _logger.Debug($"Get cloud operation status request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, License={license}, RequestId={reply.RequestId})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, License={license}, RequestId={reply.RequestId})");
                // The content is assumed to be present on success. The cloud flags, terms URL and
                // cloud URL are copied over one to one.
                result.CloudEnabled = reply.Content!.CloudEnabled;
                result.CloudTermsAndConditionsApproved = reply.Content.CloudTermsAndConditionsApproved;
                result.CloudTermsAndConditionsUrl = reply.Content.CloudTermsAndConditionsUrl;
                result.CloudUrl = reply.Content.CloudUrl;
                // Operations starts as an empty array, so on success it is never null even when
                // the reply carries no list.
                result.Operations = new Models.CloudOperationInfo[0];
                result.StatusCode = reply.StatusCode;
                if (reply.Content.Operations is not null)
                {
                    // The result array has the same length as the reply array, and null entries in
                    // the reply stay null. For example, a reply of [a, null, b] becomes [infoA,
                    // null, infoB].
                    result.Operations = new Models.CloudOperationInfo[reply.Content.Operations.Length];
                    for (var i = 0; i < result.Operations.Length; i++)
                    {
                        var apiModel = reply.Content.Operations[i];
                        if (apiModel is not null)
                        {
                            result.Operations[i] = new Models.CloudOperationInfo(apiModel.OperationId, apiModel.IsAllowed, apiModel.IsHidden, apiModel.ExpectedDuration);
                        }
                    }
                }
            }
            else
            {
                // Same single retry as in the create path. The recursive call returns its own
                // fresh result, and this one is discarded.
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized) && retryOnUnauthorized)
                {
                    // the access token might be revoked, we need to refresh it and also
                    // the effective license and cloud information needs to be re-checked
                    // so the Web Portal API response is not outdated
                    return await ExecuteGetStatusInternalAsync(
                        retryOnUnauthorized: false,
                        forceRefresh: true,
                        cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                // Unlike the create path, no operation context is appended to the message, and
                // there is no quota or rate-limit classification for status.
                result.Exception = new FailedRequestException(
                    reply.GetFormattedErrorMessage(includeException: true),
                    reply.Exception);
                result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;
                result.StatusCode = reply.StatusCode;
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized))
                {
                    result.UserLoginRequired = true;
                }
                // Cancelled replies return quietly after the exception and status code are set,
                // with no warning and no ClientError.
                if (reply.IsCancelled)
                {
                    _logger.Debug("Get cloud operation status was cancelled");
                    return result;
                }

                _logger.Warn($"Get cloud operation status request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, License={license}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(includeException: true)}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_GetOperationStatus_Request");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync Failed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, License={license}, RequestId={reply.RequestId})");
                // Generic failure notification. Unlike the credits path, status failures are
                // reported on every call.
                EventHandler<ClientErrorEventArgs>? handler = ClientError;
                handler?.Invoke(this, new ClientErrorEventArgs(false, "Get cloud operation status request failed.", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId));
            }
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to get cloud operation status. {exception}");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_GetOperationStatus_RequestException");
            ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, License={license})");
            result.Exception = exception;
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.GetStatusAsync FailedWithExcxeption";
            EventHandler<ClientErrorEventArgs>? handler = ClientError;
            handler?.Invoke(this, new ClientErrorEventArgs(false, "Create cloud operation request failed.", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId));
        }

        // Returns the populated result on success, or the error-bearing result on handled failure
        // and caught exceptions.
        return result;
    }

    /// <summary>
    /// Same thin wrapper shape as the other two paths.
    /// </summary>
    private async Task<TotalCreditsResult> ExecuteGetTotalCreditsAsync(
        string serial,
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        return await ExecuteGetTotalCreditsInternalAsync(
            serial, retryOnUnauthorized, forceRefresh, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Differs from the other paths in two ways: failures are deduplicated through the shared flag,
    /// and a missing credits link is treated as an unavailable endpoint rather than an error.
    /// </summary>
    private async Task<TotalCreditsResult> ExecuteGetTotalCreditsInternalAsync(
        string serial,
        bool retryOnUnauthorized,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // Throws inside the async method, so an empty or null serial surfaces as a faulted task.
        if (string.IsNullOrEmpty(serial)) throw new ArgumentNullException(nameof(serial));

        var result = new TotalCreditsResult();

        Account? account;
        WebPortalRequestContext requestContext;
        try
        {
            if (!_accountRepository.TryGetActiveAccount(out account, true)) throw new InvalidOperationException("Active account required");

            requestContext = await GetRequestContextAsync(account!, forceRefresh, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            // A null context is turned into an exception so it takes the general catch path below.
            if (requestContext == null)
            {
                throw new Exception("No Request Context");
            }

            // When the context carries no credits link, the call is not attempted and the result
            // gets EndpointNotDefinedException. The warning is logged once until a success clears
            // the flag, and ClientError is not raised.
            if (requestContext.Links?.TotalCredits == null)
            {
                if (!_executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce)
                {
                    _executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce = true;
                    _logger.Warn($"GetTotalCredits failed because there is no Link in GetRequestContextAsync");
                }

                result.Exception = new EndpointNotDefinedException("GetTotalCredits not available", null);
                result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.GetTotalCreditsAsync.EndPointNotAvailable";
                return result;
            }
        }
        catch (OperationCanceledException exceptCanceled)
        {
            _logger.Debug("GetTotalCredits was cancelled");
            result.Exception = exceptCanceled;
            return result;
        }
        catch (Exception exceptRequestContext)
        {
            _logger.Info($"GetTotalCredits failed because there is no GetRequestContextAsync");

            result.Exception = new InvalidOperationException($"GetTotalCredits failed with an exception: '{exceptRequestContext.Message}'", exceptRequestContext);
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.GetTotalCreditsAsync.RequestContext";
            return result;
        }

        // NOTE Do not log any user related information here
        var userIdHash = account!.UserIdHash;

        // Exceptions from the API call are handled by the catch below, which is also guarded by
        // the flag.
        try
        {
            var request = new TotalCreditsRequest
            {
                Serial = serial
            };
            
            // The serial travels in the request body object together with the refreshed request
            // context.
            var reply = await _apiClient.GetTotalCreditsAsync(request, requestContext, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            
            // On success the credits value is copied and the report-once flag is cleared.
            if (reply.IsSuccess())
            {
                _logger.Debug($"GetTotalCredits request succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetTotalCreditsAsync Succeeded(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");

                // A missing TotalCredits value becomes 0, so callers cannot tell an absent value
                // from a real zero.
                result.TotalCredits = reply.Content!.TotalCredits ?? 0;

                // Trace: failure (reported, flag set), failure (silent), success (flag cleared),
                // failure (reported again).
                _executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce = false;
            }
            else
            {
                // One retry with a forced refresh. The recursive call sets or clears the shared
                // flag itself.
                if (reply.HasStatusCode(HttpStatusCode.Unauthorized) && retryOnUnauthorized)
                {
                    // the access token might be revoked, we need to refresh it
                    // and try to get a new one
                    return await ExecuteGetTotalCreditsInternalAsync(
                        serial, false, true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                // The exception and additional message are stored for every failed reply before
                // the cancel and dedup checks.
                result.Exception = new FailedRequestException(
                    reply.GetFormattedErrorMessage(includeException: true),
                    reply.Exception);
                result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;

                // Cancellation returns before the flag check, so it neither reports nor sets the
                // flag.
                if (reply.IsCancelled)
                {
                    _logger.Debug("GetTotalCredits was cancelled");
                    return result;
                }

                // Only the first failure since the last success is logged and raised. Later
                // failures still return the exception on the result.
                if (!_executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce)
                {
                    _executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce = true;
                    _logger.Warn($"GetTotalCredits request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(includeException: true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_GetTotalCredits_Request");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetTotalCreditsAsync Failed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    EventHandler<ClientErrorEventArgs>? handler = ClientError;
                    handler?.Invoke(this, new ClientErrorEventArgs(false, "GetTotalCredits request failed.", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId, false, false));
                }
            }
        }
        catch (Exception exception)
        {
            result.Exception = exception;
            result.ErrorReportingAdditionalMessage = "WebPortalClient.CloudOperationsService.GetTotalCreditsAsync FailedWithException";
            if (!_executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce)
            {
                _executeGetTotalCreditsInternalAsync_ErrorHandlingDoneOnce = true;
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_GetTotalCredits_RequestException");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetTotalCreditsAsync FailedWithException(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, Serial={serial})");
                EventHandler<ClientErrorEventArgs>? handler = ClientError;
                handler?.Invoke(this, new ClientErrorEventArgs(false, "GetTotalCredits request failed.", result.Exception, result.ErrorReportingAdditionalMessage, account.UserId, false, false));
            }
        }

        // Callers distinguish success from failure by whether Exception is set on the result.
        return result;
    }

    /// <summary>
    /// Returns an empty string when there is no account, no repository, or no stored license
    /// context for the account's id. Otherwise it returns that context's ProductMode.
    /// </summary>
    private string GetProductModeForAccount(Account? account)
    {
        string productMode = "";

        SoftwareLicenseContext licenseContext;
        if (account is not null
            && _licenseContextRepository is not null
            && _licenseContextRepository.TryGet(account.Id, out licenseContext))
        {
            productMode = licenseContext.ProductMode;
        }

        return productMode;
    }

    /// <summary>
    /// A whitespace-only product mode in app info counts as blank. For example, "  " falls back to
    /// the account's license context, while "X" is returned as is.
    /// </summary>
    private string GetProductModeForAppAndAccount(Account? account)
    {
        if (!string.IsNullOrWhiteSpace(_appInfo?.ProductMode))
        {
            return _appInfo.ProductMode;
        }

        return GetProductModeForAccount(account);
    }

    /// <summary>
    /// The access token is asked to stay valid for at least five minutes after the refresh.
    /// </summary>
    private Task<WebPortalRequestContext> GetRequestContextAsync(
        Account account,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        return GetRequestContextAsync(account, TimeSpan.FromMinutes(5), forceRefresh, cancellationToken);
    }

    /// <summary>
    /// The preconditions are checked in order and throw InvalidOperationException. Each caller's
    /// general catch turns these into an aborted or failed result.
    /// </summary>
    private async Task<WebPortalRequestContext> GetRequestContextAsync(
        Account account,
        TimeSpan desiredValidTimeOfAccessToken,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // NOTE Do not log any user related information here
        if (!account.HasSession)
        {
            throw new InvalidOperationException($"The account doesn't have an active session (AccountId={account.Id}, UserId={account.UserIdHash})");
        }

        // An expired access token cannot be recovered when the refresh token is also marked
        // invalid, so the refresh call is not attempted.
        if (account.Session!.IsAccessTokenExpired() && account.Session.IsRefreshTokenInvalid == true)
        {
            throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={account.Id}, UserId={account.UserIdHash})");
        }

        // A forced refresh needs a usable refresh token even when the access token has not expired
        // yet. This is what stops the 401 retry when the refresh token is invalid.
        if (forceRefresh && account.Session!.IsRefreshTokenInvalid == true)
        {
            throw new InvalidOperationException($"The refresh token for the account is invalid and can no longer be used to refresh the access token (AccountId={account.Id}, UserId={account.UserIdHash})");
        }

        // The session service is given the session id, the desired remaining validity of the token
        // and whether to force a refresh.
        RefreshSessionResult refreshSessionResult = await _sessionService.RefreshSessionAsync(
            account.Session.Id,
            cancellationToken: cancellationToken,
            desiredValidTimeOfAuthenticatonToken: desiredValidTimeOfAccessToken,
            forceRefresh: forceRefresh).ConfigureAwait(continueOnCapturedContext: false);
        // On success the context is looked up by the id of the session the refresh returned.
        if (refreshSessionResult.IsSuccess())
        {
            return _apiClient.ContextProvider.GetContext(refreshSessionResult.Session!.Id);
        }
        // On failure the exception stored on the refresh result is rethrown, so callers see the
        // session service's own error.
        throw refreshSessionResult.Exception!;
    }
}
