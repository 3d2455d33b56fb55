/*
 * Consumes a one-time secret identified by a uuid through the web portal API client and returns a
 * result object instead of throwing. On success, the secret and its creation and expiry times are
 * copied into the result. On any failure those stay unset, and the result holds the exception and
 * a session-event message. Cancellation is recorded quietly, while every other exception also
 * raises the ClientError event with a non-critical flag.
 */
using Welnodor.WebPortalClient.Api.WebPortal;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;
using static System.String;

namespace Welnodor.WebPortalClient.Services
{
    internal class OneTimeSecretStoreService : IOneTimeSecretStoreService
    {
        #region Private fields

        private readonly ILogger _logger;
        private readonly Welnodor.WebPortalClient.Api.WebPortal.WebPortalApiClient _apiClient;

        #endregion

        #region Constructors

        public OneTimeSecretStoreService(ILogger logger, WebPortalApiClient apiClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        #endregion

        #region Events

        /// <summary>
        /// Client error occurred
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        #endregion

        #region Public methods

        public async Task<OneTimeSecretResult<TSecretObject>> ConsumeSecretAsync<TSecretObject>(string uuid,
            CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            // Created before the uuid check, so even invalid input yields a result that carries
            // the supplied uuid.
            var result = new OneTimeSecretResult<TSecretObject>(uuid);

            try
            {
                // An empty or null uuid is thrown here and caught by the general handler below, so
                // the caller gets a result holding the exception and ClientError fires.
                if(string.IsNullOrEmpty(uuid))
                    throw new ArgumentNullException(nameof(uuid));

                ErrorReporting.AddSessionEvent($"WebPortalClient.OneTimeSecretStoreService.ConsumeOneTimeSecretAsync(UUID={uuid})");

                var response = await _apiClient.ConsumeOneTimeSecretAsync<TSecretObject>(uuid, cancellationToken, requestTimeout);
                if(response.IsSuccess())
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.OneTimeSecretStoreService.ConsumeOneTimeSecretAsync Success(UUID={uuid}, RequestId={response.RequestId})");
                    result.Secret = response.Content.Secret;
                    result.CreatedAt = response.Content.CreatedAt;
                    result.ExpiresAt = response.Content.ExpiresAt;
                }
                else
                {
                    // A cancelled response rethrows its own stored exception. When that is an
                    // OperationCanceledException, it takes the quiet cancellation path instead of
                    // being wrapped as a failed request.
                    if(response.IsCancelled)
                        throw response.Exception;

                    ErrorReporting.AddSessionEvent($"WebPortalClient.OneTimeSecretStoreService.ConsumeOneTimeSecretAsync FailedRequest(UUID={uuid}, RequestId={response.RequestId})");
                    // Other unsuccessful responses become a FailedRequestException whose message
                    // includes the response's exception details; the general catch then records
                    // it.
                    throw new FailedRequestException(response.GetFormattedErrorMessage(includeException: true), response.Exception);
                }
            }
            catch (OperationCanceledException ex)
            {
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.OneTimeSecretStoreService.ConsumeOneTimeSecretAsync Cancelled(UUID={uuid})";
                ErrorReporting.AddSessionEvent(result.ErrorReportingAdditionalMessage);
            }
            catch (Exception ex)
            {
                if (IsNullOrEmpty(uuid)) uuid = "";

                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.OneTimeSecretStoreService.ConsumeOneTimeSecretAsync FailedWithException(UUID={uuid})";
                ErrorReporting.AddSessionEvent(result.ErrorReportingAdditionalMessage);

                // Raised only for failures other than cancellation; the first argument, false,
                // marks the error as non-critical.
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, $"Failed to consume one time secret for {uuid}.", result.Exception, result.ErrorReportingAdditionalMessage, "", false, false));
            }

            return result;
        }

        #endregion
    }
}
