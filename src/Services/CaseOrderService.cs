/*
 * Verifies case orders when a case is opened and decides whether a failed verification blocks the
 * caller. OpenCaseAsync requires an active account and a license key, masks the effective
 * case-order behavior to its open-related flags, and returns a default unapproved result when none
 * remain. Otherwise it refreshes the account's session for an access token, builds the request
 * from configuration and case data, and maps the reply to a CaseOrderResult. Server correlation
 * ids are cached per case and resent later. Failures are reported, then thrown when approval is
 * mandatory, otherwise replaced by a default result.
 */
using DentalConfig;

using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.LicenseServer.Models;
using Welnodor.WebPortalClient.Api.LicenseServer.Requests;
using Welnodor.WebPortalClient.Api.LicenseServer.Responses;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable ClassTooBig

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Provides API calls to the License Servers CaseOrder API.
    /// </summary>
    internal sealed class CaseOrderService : ICaseOrderService
    {
        private readonly ILogger _logger;
        private readonly LicenseServerApiClient _apiClient;
        private readonly AccountService _accountService;
        private readonly SessionService _sessionService;
        private readonly ILicenseService _licenseService;
        private readonly IWebPortalConfig _webPortalConfig;

        /// <summary>
        /// Filled only from successful verifications that return a non-empty correlation id. It is
        /// read when building each later request, so the same case reuses that id.
        /// </summary>
        private readonly CaseInfoCorrelationIdCache _caseInfoCache = new CaseInfoCorrelationIdCache();

        public CaseOrderService(LicenseServerApiClient apiClient, 
            ILicenseService licenseService,
            AccountService accountService,
            SessionService sessionService,
            IWebPortalConfig webPortalConfig,
            ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _webPortalConfig = webPortalConfig ?? throw new ArgumentNullException(nameof(webPortalConfig));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        }

        /// <summary>
        /// Raised when an error occurred in the client. Most errors are related to background activities.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs>? ClientError;

        public async Task<CaseOrderResult> OpenCaseAsync(OpenCaseOrder request, CaseOrderContext? caseOrderContext, CancellationToken cancellationToken)
        {
            return await OpenCaseInternalAsync(request, caseOrderContext, cancellationToken);
        }

        private async Task<CaseOrderResult> OpenCaseInternalAsync(OpenCaseOrder request, CaseOrderContext? caseOrderContext, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Both a failed lookup and a lookup yielding no id count as no active account. The
            // exception is logged as a session event and raised as a non-critical ClientError
            // before being thrown.
            if (!_accountService.TryGetActiveAccountId(out var accountId) || !accountId.HasValue)
            {
                const string errorMessage = "The case order cannot be verified. An active account is required for this operation.";
                throw CreateAndReportInvalidOperationException(errorMessage, $"WebPortalClient.CaseOrderService.OpenCaseAsync NoActiveAccount (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId})");
            }

            var licenseKey = _licenseService.GetActiveLicenseKey(accountId ?? -1);
            // Behavior is computed before the key is checked so the no-license report can include
            // it. With a null key it comes only from the context, or is None.
            var caseOrderBehavior = GetEffectiveCaseOrderBehavior(caseOrderContext, licenseKey, CaseOrderBehavior.MandatoryOnOpen);
            _logger.Trace($"OpenCaseAsync (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior})");

            if (licenseKey == null)
            {
                const string errorMessage = "The case order cannot be verified. No software license key found.";
                throw CreateAndReportInvalidOperationException(errorMessage, $"WebPortalClient.CaseOrderService.OpenCaseAsync NoLicenseFound (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior})");
            }

            // None means no open-related flag survives the mask, so the server is not asked and
            // the caller gets an unapproved default result without an error.
            if (caseOrderBehavior == CaseOrderBehavior.None)
            {
                _logger.Trace($"OpenCaseAsync ApprovalSkipped due to caseOrderBehavior = NONE (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId})");
                ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderService.OpenCaseAsync ApprovalSkipped (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior})");
                return CreateDefaultResult(request);
            }

            try
            {
                // Any exception here other than VerifyCaseOrderException, even one caused by
                // cancellation, goes through HandleCaseOrderRequestError. It reaches the caller
                // only as a VerifyCaseOrderException, and only when approval is mandatory.
                var context = await GetRequestContextAsync(accountId ?? -1, cancellationToken);
                var caseOrderRequest = CreateCaseOrderRequest(request, licenseKey);
                var reply = await _apiClient.VerifyCaseOrderAsync(caseOrderRequest, context, cancellationToken);
                _logger.Trace($"OpenCaseAsync VerifyCaseOrder returned {reply.StatusCode} (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior})");

                // A non-success reply is handled inside the try. If that handler throws
                // VerifyCaseOrderException, it passes through the first catch unchanged instead of
                // being handled a second time.
                if (!reply.IsSuccess())
                {
                    return HandleCaseOrderRequestError(request, caseOrderBehavior, accountId, new FailedRequestException(reply.GetFormattedErrorMessage(true, null)), reply.StatusCode);
                }

                var response = reply.Content;
                // An empty correlation id leaves any earlier cached id in place.
                if (!string.IsNullOrEmpty(response.CorrelationId))
                {
                    _caseInfoCache.AddOrUpdateCorrelationId(request.CaseInfo!, response.CorrelationId);
                }

                ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderService.OpenCaseAsync ApprovalSucceeded (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior}, ServerStatusCode={reply.StatusCode})");
                // Approval comes from the server's answer, so a successful reply may still carry
                // IsApproved false together with a reject reason.
                return new CaseOrderResult
                {
                    CaseId = response.CaseId,
                    CorrelationId = response.CorrelationId,
                    IsApproved = response.Approved,
                    OrderId = response.OrderId,
                    RejectReason = response.RejectReason,
                    ServerProcessingTime = response.Timestamp
                };
            }
            catch (VerifyCaseOrderException)
            {
                // re-throw
                throw;
            }
            catch (Exception exception)
            {
                _logger.Trace($"OpenCaseAsync VerifyCaseOrder caused an exception '{exception.Message}' (AccountId={accountId}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior})");
                return HandleCaseOrderRequestError(request, caseOrderBehavior, accountId, exception);
            }
        }

        /// <summary>
        /// The remaining ClientErrorEventArgs fields are filled with an empty string and two false
        /// flags for every case-order error.
        /// </summary>
        private void RaiseClientError(bool isCritical, string message, Exception? exception = null, string errorReportingAdditionalMessage = "")
        {
            ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical, message, exception, errorReportingAdditionalMessage, "", false, false));
        }

        private InvalidOperationException CreateAndReportInvalidOperationException(string message, string eventDescription)
        {
            var exception = new InvalidOperationException(message);
            ErrorReporting.AddSessionEvent(eventDescription);
            RaiseClientError(isCritical: false, message, exception);
            return exception;
        }

        /// <summary>
        /// Always logs, adds a session event and raises a non-critical ClientError first. It then
        /// throws the built VerifyCaseOrderException when approval is mandatory, otherwise it
        /// returns an unapproved default result. The details text, e.g. "AccountId=7,
        /// IsApprovalMandatory=True, CaseOrderId=..., ServerStatusCode = NotFound", is shared by
        /// the log, the event and the exception.
        /// </summary>
        private CaseOrderResult HandleCaseOrderRequestError(CaseOrder request, CaseOrderBehavior caseOrderBehavior, long? accountId, Exception? exception, HttpStatusCode? httpStatusCode = null)
        {
            // The mandatory decision is made by CaseOrderValidationData from the masked behavior
            // and the MandatoryOnOpen flag.
            var isApprovalMandatory = CaseOrderValidationData<OpenCaseOrder>.GetIsApprovalMandatory(caseOrderBehavior, CaseOrderBehavior.MandatoryOnOpen);

            var messageBuilder = new StringBuilder($"AccountId={accountId}, IsApprovalMandatory={isApprovalMandatory}, CaseOrderId={request.CaseInfo?.OrderId}, CaseOrderBehavior={caseOrderBehavior}");
            if (httpStatusCode != null)
            {
                messageBuilder.Append($", ServerStatusCode = {httpStatusCode}");
            }

            if (exception != null)
            {
                messageBuilder.Append($", Exception = {exception.Message}");
            }

            _logger.Warn($"OpenCaseAsync VerifyCaseOrder failed ({messageBuilder})");
            var clientException = new VerifyCaseOrderException($"The case order could not be verified. ({messageBuilder})", httpStatusCode);

            ErrorReporting.AddSessionEvent($"WebPortalClient.CaseOrderService.OpenCaseAsync ApprovalFailed ({messageBuilder})");
            RaiseClientError(isCritical: false, $"An error occurred while verifying a case order ({messageBuilder})", clientException);

            if (isApprovalMandatory)
            {
                throw clientException;
            }

            return CreateDefaultResult(request);
        }

        /// <summary>
        /// Used when verification is skipped or tolerated: no case or correlation id, not approved,
        /// the caller's order id and the local current UTC time. request.CaseInfo must be non-null
        /// or this throws NullReferenceException.
        /// </summary>
        private static CaseOrderResult CreateDefaultResult(CaseOrder request)
        {
            return new CaseOrderResult
            {
                CaseId = null,
                CorrelationId = null,
                IsApproved = false,
                OrderId = request.CaseInfo!.OrderId,
                RejectReason = null,
                ServerProcessingTime = DateTimeOffset.UtcNow
            };
        }

        private CaseOrderRequest CreateCaseOrderRequest(OpenCaseOrder request, LicenseKey licenseKey)
        {
            return new CaseOrderRequest
            {
                ApplicationBranch = _webPortalConfig.ApplicationBranch,
                ApplicationCustomerId = _webPortalConfig.ApplicationCID,
                ApplicationName = _webPortalConfig.ApplicationName,
                ApplicationVersion = _webPortalConfig.ApplicationVersion?.ToString(3),
                CaseInfo = new CaseInfoDto
                {
                    DatabaseGuid = request.CaseInfo!.DatabaseGuid,
                    ImportedOrderId = request.CaseInfo.ImportedOrderId,
                    OrderId = request.CaseInfo.OrderId,
                    PatientGuid = request.CaseInfo.PatientGuid,
                    ProjectGuid = request.CaseInfo.ProjectGuid
                },
                CorrelationId = GetCorrelationIdOrDefault(request.CaseInfo),
                DesignGuid = request.DesignGuid,
                DicomDataHash = request.DicomDataHash,
                EngineBuild = _webPortalConfig.EngineBuild,
                ExportData = null,
                LicenseTokenJti = licenseKey.Token?.Jti(),
                OrderType = "open",
                ProductMode = new ProductModeDto
                {
                    Name = request.ProductModeName, 
                    Data = request.ProductModeData,
                },
                ProjectName = request.ProjectName,
                ScanFilesHash = request.ScanFilesHash,
                VendorProductName = _webPortalConfig.VendorProductName,
                VendorProductVersion = _webPortalConfig.VendorProductVersion
            };
        }

        private string? GetCorrelationIdOrDefault(CaseInfo caseInfo)
        {
            // for now we assume that the association of correlation id to a case info doesn't change over time
            return _caseInfoCache.GetCorrelationIdOrDefault(caseInfo);
        }

        /// <summary>
        /// A non-null behavior from the caller's context overrides the license's, and the license
        /// value falls back to None when any link in its chain is null. The chosen value is then
        /// ANDed with the mask, so only the mask's flags can survive.
        /// </summary>
        private static CaseOrderBehavior GetEffectiveCaseOrderBehavior(CaseOrderContext? caseOrderContext, LicenseKey? key, CaseOrderBehavior mask)
        {
            var persistedKeyCaseOrderBehavior = key?.License?.Details?.CaseOrderBehavior ?? CaseOrderBehavior.None;
            var welnodorProductCaseOrderBehavior = caseOrderContext?.CaseOrderBehavior ?? persistedKeyCaseOrderBehavior;

            return welnodorProductCaseOrderBehavior & mask;
        }

        /// <summary>
        /// Looks the account up by id first and honours cancellation. Each of the three checks
        /// below throws InvalidOperationException, and a refresh that fails or is cancelled throws
        /// the result's exception.
        /// </summary>
        private async Task<RequestContext> GetRequestContextAsync(long accountId, CancellationToken cancellationToken)
        {
            var account = _accountService.Get(accountId, true);
            if (account == null)
            {
                throw new InvalidOperationException($"The account doesn't exist (AccountId={accountId})");
            }

            if (!account.HasSession)
            {
                throw new InvalidOperationException($"The account doesn't have an active session (AccountId={accountId}, UserId={account.UserIdHash})");
            }

            if (account.Session!.IsAccessTokenExpired())
            {
                if (account.Session.IsRefreshTokenInvalid ?? false)
                {
                    throw new InvalidOperationException($"The access token for the account is expired and can't be refreshed (AccountId={accountId}, UserId={account.UserIdHash})");
                }
            }

            var result = await _sessionService.RefreshSessionAsync(account.Session.Id, cancellationToken);
            // A cancelled refresh is not treated as success even if its status reports one, so no
            // context is built from it.
            if (result.IsSuccess() && !result.IsCancelled)
            {
                // The context carries only the refreshed session's access token.
                return new RequestContext(result.Session!.AccessToken);
            }
            throw result.Exception!;
        }
    }
}
