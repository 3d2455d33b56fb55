/*
 * Makes WaitHandle waits cancellable by waiting on the handle and the token's wait handle
 * together. The TimeSpan and no-timeout overloads both funnel into the Int32 version.
 */
using System;
using System.Threading;

namespace Welnodor.WebPortalClient.Extensions;

internal static class WaitHandleExtensions
{
    public static Boolean WaitOne(this WaitHandle handle, Int32 millisecondsTimeout,
        CancellationToken cancellationToken)
    {
        // When both handles are signaled, WaitAny reports the lowest index, so a set handle wins
        // over a cancelled token.
        var signaledIndex = WaitHandle.WaitAny(new[] { handle, cancellationToken.WaitHandle }, millisecondsTimeout);
        switch (signaledIndex)
        {
            case 0: // handle
                return true;

            case 1: // provided cancellationToken
                // The token's handle is signaled only after cancellation, so this call throws
                // OperationCanceledException instead of returning.
                cancellationToken.ThrowIfCancellationRequested();
                return false;

            case WaitHandle.WaitTimeout: // timeout
            default:
                return false;
        }
    }

    public static Boolean WaitOne(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The cast truncates fractional milliseconds; for example, 1.9 ms becomes 1.
        return WaitOne(handle, (Int32)timeout.TotalMilliseconds, cancellationToken);
    }

    public static Boolean WaitOne(this WaitHandle handle, CancellationToken cancellationToken)
    {
        // Timeout.Infinite, which is -1, waits until the handle is set or the token is cancelled.
        return WaitOne(handle, Timeout.Infinite, cancellationToken);
    }
}
