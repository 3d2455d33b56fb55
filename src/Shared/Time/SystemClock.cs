/*
 * Supplies the current UTC time from DateTime.UtcNow as the replaceable system clock.
 */
using System;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal sealed class SystemClock : ISystemClock
    {
        /// <inheritdoc/>
        public DateTime GetDateTimeUtc() => DateTime.UtcNow;
    }
}
