/*
 * Asks the License Server API for its current time and returns it as a DateTimeOffset. A
 * successful reply returns the time, a cancelled reply rethrows its exception, and any other
 * failure is recorded as a session event, reported as an online service error and rethrown.
 */
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Exceptions;
using DentalConfig;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Implementation of ITrustedTimeService that uses the License Server API to
    /// determine server time and make it available to the WebPortal library.
    /// </summary>
    internal class TrustedTimeService : ITrustedTimeService
    {
        private readonly LicenseServerApiClient _apiClient;

        public TrustedTimeService(LicenseServerApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        public Task<DateTimeOffset> GetServerTimeAsync(TimeSpan? requestTimeout = null)
        {
            return GetServerTimeAsync(CancellationToken.None, requestTimeout);
        }

        public async Task<DateTimeOffset> GetServerTimeAsync(CancellationToken cancellationToken, TimeSpan? requestTimeout = null)
        {
            // Only set for a reply that came back and failed, so the failure event can include its
            // request id; exceptions thrown by the client call itself leave it null.
            Guid? requestId = null;

            try
            {
                var reply = await _apiClient.GetServerTimeAsync(cancellationToken, requestTimeout);
                if (reply.IsSuccess())
                {
                    return reply.Content!.Time;
                }
                if (reply.IsCancelled)
                {
                    throw reply.Exception!;
                }
                requestId = reply.RequestId;
                // Thrown inside the try so the general catch below records and reports it like any
                // other failure.
                throw new FailedRequestException(reply.GetFormattedErrorMessage(), reply.Exception);
            }
            catch (OperationCanceledException)
            {
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.TrustedTimeService.GetServerTimeAsync Cancelled");
                throw;
            }
            catch (Exception exc)
            {
                if (requestId.HasValue)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.TrustedTimeService.GetServerTimeAsync Failed(RequestId={requestId.Value})");
                }
                else
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.TrustedTimeService.GetServerTimeAsync Failed");
                }
                ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exc, $"{nameof(WebPortalClient)}.TrustedTimeService.GetServerTimeAsync");
                // The exception is reported hidden but still rethrown, so callers must handle it.
                throw;
            }
        }
    }
}
