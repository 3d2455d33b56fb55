/*
 * Supplies milliseconds since system start by reading Environment.TickCount64, so the tick source
 * can be swapped for another implementation.
 */
using System;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal sealed class EnvironmentTickCount : IEnvironmentTickCount
    {
        /// <inheritdoc/>
        public long GetTickCount64() => Environment.TickCount64;
    }
}
