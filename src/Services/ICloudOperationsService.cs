/*
 * Declares asynchronous cloud operations: querying status, creating an operation and reading total
 * credits. Most calls have an overload that takes a cancellation token.
 */
using Welnodor.WebPortalClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public interface ICloudOperationsService
    {
        Task<CloudOperationStatusResult> GetStatusAsync();

        Task<CloudOperationStatusResult> GetStatusAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Without a token, the unit count defaults to 1, the client to "CloudRPC", and the use
        /// case id and reason to empty strings.
        /// </summary>
        Task<CreateCloudOperationResult> CreateOperationAsync(string operationId, int unitCount = 1, string client = "CloudRPC", string useCaseId = "", string requestReason = "");

        /// <summary>
        /// Unlike the other token-taking overload, this one has no unit count parameter.
        /// </summary>
        Task<CreateCloudOperationResult> CreateOperationAsync(string operationId, string client, string useCaseId, string requestReason, CancellationToken cancellationToken);

        Task<CreateCloudOperationResult> CreateOperationAsync(string operationId, int unitCount, string client, string useCaseId, string requestReason, CancellationToken cancellationToken);

        /// <summary>
        /// This overload names a serial, while the one below takes only the token.
        /// </summary>
        Task<TotalCreditsResult> GetTotalCreditsAsync(string serial, CancellationToken cancellationToken);

        Task<TotalCreditsResult> GetTotalCreditsAsync(CancellationToken cancellationToken);
    }
}
