/*
 * Declares a source of server time as a DateTimeOffset, with an optional timeout. One overload
 * also takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    public interface ITrustedTimeService
    {
        Task<DateTimeOffset> GetServerTimeAsync(TimeSpan? requestTimeout = default);

        /// <summary>
        /// This signature matches the GetTrustedTimeAsync delegate, so the method can be assigned
        /// to it directly.
        /// </summary>
        Task<DateTimeOffset> GetServerTimeAsync(CancellationToken cancellationToken, TimeSpan? requestTimeout = default);
    }
}
