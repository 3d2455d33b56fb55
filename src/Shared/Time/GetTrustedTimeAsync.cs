/*
 * Defines a delegate for fetching trusted time as a cancellable, optionally time-limited async
 * call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal delegate Task<DateTimeOffset> GetTrustedTimeAsync(CancellationToken cancellationToken, TimeSpan? requestTimeout = default);
}
