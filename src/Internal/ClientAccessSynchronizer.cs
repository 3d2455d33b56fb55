namespace Welnodor.WebPortalClient.Internal
{
    using System;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using DentalConfig;
    using Welnodor.WebPortalClient.Extensions;

    /// <summary>
    /// Serializes portal access across processes. It takes a global named mutex first, then a named
    /// auto-reset event shared with other applications that wait only on that event.
    /// </summary>
    internal class ClientAccessSynchronizer : IDisposable
    {
        /// <summary>
        /// The Global\ prefix makes the mutex visible across sessions.
        /// </summary>
        private static readonly string MutexName = @"Global\welnodorWebPortalClientAccessSynchronizer.0e0b339b-dfbe-41cd-ada3-a85f07f25f95";
        private static readonly string LegacyEventWaitHandleName = "WebPortalClient.RefreshToken.749f54bb-8635-4747-b974-3fa71b6c4f8a";

        private readonly Mutex _mutex;
        private readonly EventWaitHandle _legacyEventWaitHandle;
        private readonly int _legacyWaitHandleTimeout;
        private bool? _isDisposed;
        private bool _acquiredLegacyWaitHandle;

        internal ClientAccessSynchronizer(int legacyWaitHandleTimeout)
        {
            // The timeout is given in seconds; any value below 1 means wait forever. Example: 30
            // gives 30000 ms.
            _legacyWaitHandleTimeout = legacyWaitHandleTimeout >= 1 ? (int)TimeSpan.FromSeconds(legacyWaitHandleTimeout).TotalMilliseconds : Timeout.Infinite;
            // Starts signalled so the first waiter passes at once. Auto-reset means each Set
            // admits exactly one waiter. If an event with this name already exists, it is opened.
            // Named events exist only on Windows; elsewhere the mutex alone serializes access.
            _legacyEventWaitHandle = OperatingSystem.IsWindows() ? new EventWaitHandle(initialState: true, EventResetMode.AutoReset, LegacyEventWaitHandleName) : null;
            try
            {
                // Opens the existing mutex if there is one. Otherwise it creates the mutex and
                // grants Everyone full control, so processes under other accounts can open it.
                if (!Mutex.TryOpenExisting(MutexName, out _mutex) || _mutex is null)
                {
                    _mutex = new Mutex(initiallyOwned: false, MutexName, out _);
                    // Access-control lists exist only on Windows.
                    if (OperatingSystem.IsWindows())
                    {
                        var mutexSecurity = new MutexSecurity();
                        var mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                        mutexSecurity.AddAccessRule(mutexAccessRule);
                        _mutex.SetAccessControl(mutexSecurity);
                    }
                }
            }
            catch (Exception exception)
            {
                // Construction fails after the error is reported.
                ErrorReporting.HandleException(new Exception("ClientAccessSynchronizerCreateMutexFailed", exception));
                throw;
            }
        }

        public void RunWithSynchronizedAccess(Action action, CancellationToken token)
        {
            try
            {
                AcquireAccess(token);
                action();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        public T RunWithSynchronizedAccess<T>(Func<T> action, CancellationToken token)
        {
            try
            {
                AcquireAccess(token);
                return action();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        /// <summary>
        /// Blocks on the task so the release runs on the thread that acquired the mutex; a Mutex
        /// can only be released by its owning thread. The lock is held until the task completes.
        /// </summary>
        public void RunWithSynchronizedAccess(Func<Task> asyncAction, CancellationToken token)
        {
            try
            {
                AcquireAccess(token);
                asyncAction().GetAwaiter().GetResult();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        public T RunWithSynchronizedAccess<T>(Func<Task<T>> asyncAction, CancellationToken token)
        {
            try
            {
                AcquireAccess(token);
                return asyncAction().GetAwaiter().GetResult();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        /// <summary>
        /// _isDisposed is null while live, false while disposing and true once disposed. Any
        /// non-null value makes AcquireAccess throw and ReleaseAccess do nothing. Repeated calls do
        /// nothing, and errors are ignored.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed.HasValue)
            {
                _isDisposed = false;
                try
                {
                    _legacyEventWaitHandle?.Dispose();
                }
                catch (Exception)
                {
                    // Ignore
                }

                try
                {
                    _mutex.Dispose();
                }
                catch (Exception)
                {
                    // Ignore
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Takes the mutex, then the legacy event. The mutex stays held only if the event was
        /// taken. Returns true whenever it does not throw.
        /// </summary>
        private bool AcquireAccess(CancellationToken token)
        {
            if (_isDisposed.HasValue)
            {
                throw new ObjectDisposedException(nameof(ClientAccessSynchronizer));
            }

            token.ThrowIfCancellationRequested();

            var mutexAcquired = false;
            try
            {
                // Off Windows a named mutex cannot be waited on with the token's handle: wait on it alone (the token was checked above).
                mutexAcquired = OperatingSystem.IsWindows() ? _mutex.WaitOne(token) : _mutex.WaitOne();
                // A false result from this wait is treated as an error, not as a timeout.
                if (!mutexAcquired)
                {
                    throw new InvalidOperationException("Unexpected error occurred waiting on mutex");
                }

                return WaitOneWithLegacyWaitHandle(token);
            }
            catch (AbandonedMutexException)
            {
                // Note that AbandonedMutexException is only thrown if the mutex was acquired. Before that it is thrown if a timeout message is passed to the WaitOne function. In this case we do not pass a timeout.
                mutexAcquired = true;
                return WaitOneWithLegacyWaitHandle(token);
            }
            finally
            {
                // Runs when the event was not taken, for example after cancellation, and gives
                // back the mutex. On success both stay held until ReleaseAccess.
                if (mutexAcquired && !_acquiredLegacyWaitHandle)
                {
                    try
                    {
                        _mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless this instance holds the legacy event. The event is set before the
        /// mutex is released, so the next mutex owner finds it already signalled.
        /// </summary>
        private void ReleaseAccess()
        {
            if (_isDisposed.HasValue)
            {
                return;
            }

            if (_acquiredLegacyWaitHandle)
            {
                // Set the legacy event wait handle if it was acquired before (doesn't matter which app instance set it)
                try
                {
                    _legacyEventWaitHandle?.Set();
                }
                catch (Exception)
                {
                    // Ignore
                }

                _acquiredLegacyWaitHandle = false;

                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Only cancellation stops this. A timeout counts as acquired, so waiting here is bounded
        /// by _legacyWaitHandleTimeout.
        /// </summary>
        private bool WaitOneWithLegacyWaitHandle(CancellationToken token)
        {
            try
            {
                if (_legacyEventWaitHandle == null || _legacyEventWaitHandle.WaitOne(_legacyWaitHandleTimeout, token))
                {
                    _acquiredLegacyWaitHandle = true;
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Abort on cancellation
                throw;
            }

            // Set the legacy event wait handle if it wasn't set before, to let other applications skip their waiting
            _legacyEventWaitHandle.Set();
            // ReleaseAccess will call Set again later. An auto-reset event holds only one signal,
            // so the two Sets do not add up.
            _acquiredLegacyWaitHandle = true;
            return true;
        }
    }
}
