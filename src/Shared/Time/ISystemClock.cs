/*
 * Wraps the current UTC DateTime behind an interface, so the clock can be replaced.
 */
using System;

namespace Welnodor.WebPortalClient.Shared.Time
{
    internal interface ISystemClock
    {
        DateTime GetDateTimeUtc();
    }
}
