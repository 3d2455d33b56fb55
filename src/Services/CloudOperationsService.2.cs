/*
 * Creates cloud operations and reads cloud operation status against the web portal for the active
 * account, returning result objects rather than throwing for most failures. Both public operations
 * funnel into a private executor that first resolves the active account and a request context,
 * refreshing the session through the session service if needed. Then it calls the API client and
 * maps the reply into the result. A 401 reply triggers exactly one re-entry with a forced token
 * refresh. Failures are logged, counted in statistics, added as error-reporting session events and
 * raised through ClientError, except when the request was cancelled.
 */
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;

namespace Welnodor.WebPortalClient.Services
{
    /// <inheritdoc cref="ICloudOperationsService" />
    internal sealed class CloudOperationsService : ICloudOperationsService
    {
        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        /// <summary>
        /// Taken from the repository provider once at construction, so every call uses this same
        /// repository instance to find the active account.
        /// </summary>
        private readonly AccountRepository _accountRepository;
        private readonly SessionService _sessionService;
        /// <summary>
        /// Used both for the HTTP calls and, through its ContextProvider, to turn a refreshed
        /// session id into the request context those calls need.
        /// </summary>
        private readonly WebPortalApiClient _apiClient;

        public CloudOperationsService(ILogger logger, IWebPortalConfig config, IRepositoryProvider provider,
            SessionService sessionService, WebPortalApiClient apiClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _accountRepository = provider.AccountRepository;
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <inheritdoc />
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <inheritdoc />
        public Task<CreateCloudOperationResult> CreateOperationAsync(string operationId, string client = "CloudRPC", string userCaseId = "", string requestReason = "")
        {
            // Uses CancellationToken.None, so this overload can only end through completion or
            // failure, never through caller cancellation.
            return CreateOperationAsync(operationId, client, userCaseId, requestReason, CancellationToken.None);
        }

        /// <inheritdoc />
        public Task<CreateCloudOperationResult> CreateOperationAsync(string operationId, string client, string userCaseId, string requestReason, CancellationToken cancellationToken)
        {
            // Public calls always start with one 401 retry allowed and no forced refresh; only the
            // internal retry passes the opposite pair (false, true).
            return ExecuteCreateOperationAsync(operationId, client, userCaseId, requestReason, true, false, cancellationToken);
        }

        /// <inheritdoc />
        public Task<CloudOperationStatusResult> GetStatusAsync()
        {
            return GetStatusAsync(CancellationToken.None);
        }

        /// <inheritdoc />
        public Task<CloudOperationStatusResult> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Same starting flags as the create path: retry allowed, no forced refresh.
            return ExecuteGetStatusAsync(true, false, cancellationToken);
        }

        /// <summary>
        /// Builds a CreateCloudOperationResult in two guarded stages, first obtaining a request
        /// context and then sending the request. retryOnUnauthorized and forceRefresh carry the
        /// single-retry state through the recursion.
        /// </summary>
        private async Task<CreateCloudOperationResult> ExecuteCreateOperationAsync(string operationId, string client, string userCaseId, string requestReason, bool retryOnUnauthorized,
            bool forceRefresh, CancellationToken cancellationToken)
        {
            // Empty strings are rejected like null, and both checks throw to the caller instead of
            // being reported in the result as later failures are.
            if (string.IsNullOrEmpty(operationId))
                throw new ArgumentNullException(nameof(operationId));
            if (string.IsNullOrEmpty(client))
                throw new ArgumentNullException(nameof(client));

            var result = new CreateCloudOperationResult();

            Account account;
            WebPortalRequestContext context;
            try
            {
                // The active-account lookup is inside the try, so a missing active account is
                // reported the same way as a token failure: an aborted result with
                // UserLoginRequired set.
                if (!_accountRepository.TryGetActiveAccount(out account, true))
                    throw new InvalidOperationException("Active account required");
                context = await GetRequestContextAsync(account, forceRefresh, cancellationToken);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation while getting the context returns the caught exception unchanged,
                // with no login flag, statistics entry or ClientError event.
                _logger.Debug("Create cloud operation was cancelled (OperationId=" + operationId + ")");
                result.Exception = e;
                return result;
            }
            catch (Exception e)
            {
                // Any other context failure means no usable access token, so the caller is told to
                // have the user log in instead of retrying.
                _logger.Warn($"Create cloud operation was aborted. Unable to get valid access token (OperationId={operationId}). {e}");
                result.Exception = new CreateCloudOperationAbortedException("Create cloud operation was aborted. Unable to get valid access token (OperationId=" + operationId + ").", e);
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.CloudOperationsService.CreateOperationAsync.RequestContext";
                result.UserLoginRequired = true;
                return result;
            }

            // Reaching here, account and context are both assigned, because every failure path of
            // the first try returns.
            try
            {
                var request = new CreateCloudOperationRequest
                {
                    Client = client,
                    Operation = operationId,
                };
                // userCaseId and requestReason go to the API client as given; the short overload
                // defaults both to empty strings.
                var reply = await _apiClient.CreateCloudOperationAsync(request, context, userCaseId, requestReason, cancellationToken);
                // Example: first call (retry=true, force=false) gets 401 and re-enters with
                // (retry=false, force=true); if that also gets 401, it falls to the failure branch
                // below with UserLoginRequired set.
                if (reply.IsSuccess())
                {
                    _logger.Debug($"Create cloud operation request succeeded (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.CreateOperationAsync Succeeded(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, RequestId={reply.RequestId})");

                    // On success only OperationUuid and StatusCode are set, and Exception stays
                    // null.
                    result.OperationUuid = reply.Content.Uuid;
                    result.StatusCode = reply.StatusCode;
                }
                else if (reply.HasStatusCode(System.Net.HttpStatusCode.Unauthorized) && retryOnUnauthorized)
                    return await ExecuteCreateOperationAsync(operationId, client, userCaseId, requestReason, false, true,
                        cancellationToken);
                else
                {
                    // The reply's formatted error becomes the message, and its own exception, if
                    // any, becomes the inner exception.
                    result.Exception = new FailedRequestException(reply.GetFormattedErrorMessage(true), reply.Exception);
                    result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;
                    result.StatusCode = reply.StatusCode;

                    // A 429 reply is flagged so callers can tell a quota limit apart from other
                    // failures.
                    if (reply.HasStatusCode(System.Net.HttpStatusCode.TooManyRequests))
                    {
                        result.QuotaExceeded = true;
                    }
                    // A 401 only reaches this branch after the one forced-refresh retry has been
                    // used or when retry was disabled.
                    if (reply.HasStatusCode(System.Net.HttpStatusCode.Unauthorized))
                    {
                        result.UserLoginRequired = true;
                    }

                    // A cancelled reply still returns a filled failure result, but it is only
                    // logged at debug level, with no statistics, session event or ClientError.
                    if (reply.IsCancelled)
                    {
                        _logger.Debug("Create cloud operation was cancelled (OperationId=" + operationId + ")");
                    }
                    else
                    {
                        _logger.Warn($"Create cloud operation request failed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, QuotaExceeded={result.QuotaExceeded}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(true)}");
                        WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorCloudOperationsService_CreateOperation_Request");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.CreateOperationAsync Failed(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId}, QuotaExceeded={result.QuotaExceeded}, RequestId={reply.RequestId})");
                        // Raised after the result is filled, so handlers receive the same
                        // exception and error-reporting message the caller will see.
                        ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Create cloud operation failed (OperationId=" + operationId + ").", result.Exception, result.ErrorReportingAdditionalMessage));
                    }
                }
            }
            catch (Exception e)
            {
                // Covers exceptions thrown by the API call or by the reply handling above. The
                // result then holds the raw exception with no status code, quota or login flags.
                _logger.Warn($"Failed to create cloud operation. {e}");
                WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorCloudOperationsService_CreateOperation_RequestException");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.CreateOperationAsync FailedWithException(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, OperationId={operationId})");
                result.Exception = e;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.CloudOperationsService.CreateOperationAsync FailedWithExcxeption";
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Create cloud operation failed (OperationId=" + operationId + ").", result.Exception, result.ErrorReportingAdditionalMessage));
            }

            // Reached on success, on handled failure and after a caught exception; the only other
            // exits are the early returns and the retry.
            return result;
        }

        /// <summary>
        /// Mirrors the create flow for the status request: context first, then the API call, with
        /// the same single 401 retry through forceRefresh.
        /// </summary>
        private async Task<CloudOperationStatusResult> ExecuteGetStatusAsync(bool retryOnUnauthorized, bool forceRefresh, CancellationToken cancellationToken)
        {
            var result = new CloudOperationStatusResult();

            Account account;
            WebPortalRequestContext context;
            try
            {
                // As in the create path, a missing active account ends as an aborted result with
                // UserLoginRequired set.
                if (!_accountRepository.TryGetActiveAccount(out account, true))
                    throw new InvalidOperationException("Active account required");
                context = await GetRequestContextAsync(account, forceRefresh, cancellationToken);
            }
            catch (OperationCanceledException e)
            {
                _logger.Debug("Get cloud operation status was cancelled");
                result.Exception = e;
                return result;
            }
            catch (Exception e)
            {
                _logger.Warn($"Get cloud operation status was aborted. Unable to get valid access token. {e}");
                result.Exception = new GetCloudOperationStatusAbortedException("Get cloud operation status was aborted. Unable to get valid access token.", e);
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.CloudOperationsService.GetStatusAsync.RequestContext";
                result.UserLoginRequired = true;
                return result;
            }

            try
            {
                // The application identity values come from config on every call, so status is
                // reported for the configured application and branch.
                var reply = await _apiClient.GetCloudOperationStatusAsync(_config.ApplicationTitle, _config.ApplicationVersion, _config.ApplicationCID, _config.ApplicationBranch, _config.VendorProductName, context, cancellationToken);
                if (reply.IsSuccess())
                {
                    _logger.Debug($"Get cloud operation status request succeeded (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync Succeeded(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");

                    result.CloudEnabled = reply.Content.CloudEnabled;
                    result.CloudTermsAndConditionsApproved = reply.Content.CloudTermsAndConditionsApproved;
                    result.CloudTermsAndConditionsUrl = reply.Content.CloudTermsAndConditionsUrl;
                    result.CloudUrl = reply.Content.CloudUrl;
                    // Set before the null check so a successful result never has a null Operations
                    // array, even when the reply omits the list.
                    result.Operations = new CloudOperationInfo[0];
                    result.StatusCode = reply.StatusCode;

                    if (reply.Content.Operations != null)
                    {
                        // The result array keeps the reply's length and indexes. Null entries stay
                        // null, so a reply of [a, null, b] becomes [info(a), null, info(b)].
                        result.Operations = new CloudOperationInfo[reply.Content.Operations.Length];
                        for (int index = 0; index < result.Operations.Length; index++)
                        {
                            var operation = reply.Content.Operations[index];
                            if (operation != null)
                                result.Operations[index] = new CloudOperationInfo(operation.OperationId, operation.IsAllowed, operation.IsHidden);
                        }
                    }
                }
                else if (reply.HasStatusCode(System.Net.HttpStatusCode.Unauthorized) && retryOnUnauthorized)
                    return await ExecuteGetStatusAsync(false, true, cancellationToken);
                else
                {
                    // There is no 429 handling here, so the status result carries only the login
                    // flag beyond the exception and status code.
                    result.Exception = new FailedRequestException(reply.GetFormattedErrorMessage(true), reply.Exception);
                    result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;
                    result.StatusCode = reply.StatusCode;
                    if (reply.HasStatusCode(System.Net.HttpStatusCode.Unauthorized))
                    {
                        result.UserLoginRequired = true;
                    }

                    // A cancelled reply is only logged at debug level; no statistics entry,
                    // session event or ClientError is raised for it.
                    if (reply.IsCancelled)
                    {
                        _logger.Debug("Get cloud operation status was cancelled");
                    }
                    else
                    {
                        _logger.Warn($"Get cloud operation status request failed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(true)}");
                        WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorCloudOperationsService_GetOperationStatus_Request");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync Failed(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RequestId={reply.RequestId})");
                        ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Get cloud operation status request failed.", result.Exception, result.ErrorReportingAdditionalMessage));
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from the API call and from mapping the reply, including reading
                // the operation entries.
                _logger.Warn($"Failed to get cloud operation status. {e}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorCloudOperationsService_GetOperationStatus_RequestException");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CloudOperationsService.GetStatusAsync FailedWithException(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                result.Exception = e;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.CloudOperationsService.GetStatusAsync FailedWithExcxeption";
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Create cloud operation request failed.", result.Exception, result.ErrorReportingAdditionalMessage));
            }

            return result;
        }

        /// <summary>
        /// Asks for an access token that stays valid for at least five minutes, which gives the
        /// following request time to finish.
        /// </summary>
        private Task<WebPortalRequestContext> GetRequestContextAsync(Account account, bool forceRefresh, CancellationToken cancellationToken)
        {
            return GetRequestContextAsync(account, TimeSpan.FromMinutes(5), forceRefresh, cancellationToken);
        }

        /// <summary>
        /// Checks the session before asking the session service to refresh it. Any refusal is
        /// thrown, and the calling executors turn it into an aborted result with UserLoginRequired.
        /// </summary>
        private async Task<WebPortalRequestContext> GetRequestContextAsync(Account account, TimeSpan desiredValidTimeOfAccessToken, bool forceRefresh, CancellationToken cancellationToken)
        {
            // Without a session there is no token to refresh, so this fails before any service
            // call.
            if (!account.HasSession)
                throw new InvalidOperationException($"The account doesn't have an active session (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)})");

            // IsRefreshTokenInvalid is compared with true, so a null value is treated as still
            // usable. An expired access token fails only when refreshing is known to be
            // impossible.
            if (account.Session.IsAccessTokenExpired() && account.Session.IsRefreshTokenInvalid == true)
                throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)})");
            // A forced refresh always needs the refresh token, so a token already marked invalid
            // fails here even if the access token has not expired.
            if (forceRefresh && account.Session.IsRefreshTokenInvalid == true)
                throw new InvalidOperationException($"The refresh token for the account is invalid and can no longer be used to refresh the access token (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)})");

            // desiredValidTime and forceRefresh are passed by name, so the service decides whether
            // a refresh is actually needed, unless it is forced.
            var result = await _sessionService.RefreshSessionAsync(account.Session.Id, cancellationToken, desiredValidTime: desiredValidTimeOfAccessToken, forceRefresh: forceRefresh);
            if (result.IsSuccess())
                return _apiClient.ContextProvider.GetContext(result.Session.Id);

            // Rethrows the refresh result's own exception, which the executors' general catch
            // turns into an aborted result.
            throw result.Exception;
        }
    }
}
