using System;
using System.Threading;

namespace Welnodor.WebPortalClient.Extensions
{
    internal static class WaitHandleExtensions
    {
        public static bool WaitOne(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            // Index 0 is the handle and index 1 is the token's wait handle; WaitAny returns the
            // lowest signalled index, so the handle wins a tie.
            var waitHandleResult = WaitHandle.WaitAny(new[] { handle, cancellationToken.WaitHandle }, millisecondsTimeout);

            // NOTE: Check the returned object , if it returns 0 it means we acquired the wait handle
            //       If it returns "WaitHandle.WaitTimeout" it means we gave up on the handle
            //       In the junk of code below we will be using the cancellation token to check if we requested a cancellation

            if (waitHandleResult == 0)
            {
                return true;
            }

            if (waitHandleResult == WaitHandle.WaitTimeout)
            {
                return false;
            }

            // Index 1 means the token was cancelled, so this throws; the false after it is not
            // reached through that path.
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }

        public static bool WaitOne(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The millisecond value is truncated to int; an infinite TimeSpan becomes -1, the same
            // value as Timeout.Infinite.
            return WaitOne(handle, (int)timeout.TotalMilliseconds, cancellationToken);
        }

        public static bool WaitOne(this WaitHandle handle, CancellationToken cancellationToken)
        {
            return WaitOne(handle, Timeout.Infinite, cancellationToken);
        }
    }
}
