using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.Internal
{
    /// <summary>
    /// The client access synchronizer it manages the concurrent access from multiple processes trying
    /// to access/modify the shared folder storage container.
    /// 
    /// To archive its functionality the client access synchronizer uses two mechanisms:
    ///  - A mutex that manages the concurrent access from mulitple processes and even if the process
    ///    releases the mutex abnormally the “next” process asking to acquire the lock will get it.
    ///  - A legacy event wait handle mandatory by some clients in order to successfully acquire the 
    ///    access. This mechanism is in place for administrative purposes. 
    /// 
    /// To overcome the situation where the client is abnormally fails to release the legacy wait handle
    /// the wait operation has a timeout.
    /// </summary>
    internal class ClientAccessSynchronizer : IDisposable
    {
        /// <summary>
        /// The mutex global name
        /// </summary>
        private static readonly string MutexName = "Global\\welnodorWebPortalClientAccessSynchronizer.0e0b339b-dfbe-41cd-ada3-a85f07f25f95";

        /// <summary>
        /// The mutex legacy event name
        /// </summary>
        private static readonly string LegacyEventWaitHandleName = "WebPortalClient.RefreshToken.749f54bb-8635-4747-b974-3fa71b6c4f8a";

        /// <summary>
        /// The mutex
        /// </summary>
        private readonly Mutex _mutex;

        /// <summary>
        /// The legacy event wait handle
        /// </summary>
        private readonly EventWaitHandle _legacyEventWaitHandle;

        /// <summary>
        /// The legacy event wait handle timeout.
        /// </summary>
        private readonly int _legacyWaitHandleTimeout;

        /// <summary>
        /// Indicates if the instance has already been disposed
        /// </summary>
        private bool? _isDisposed;

        /// <summary>
        /// Indicates if the client already acquired the legacy event wait handle.
        /// </summary>
        private bool _acquiredLegacyWaitHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientAccessSynchronizer"/> class.
        /// </summary>
        /// <param name="legacyWaitHandleTimeout">The maximum amount of seconds to wait for the legacy wait handle
        /// </param>
        internal ClientAccessSynchronizer(int legacyWaitHandleTimeout)
        {
            // A value of 1 gives 1000 ms; zero or a negative value waits on the legacy handle with
            // no limit.
            _legacyWaitHandleTimeout = legacyWaitHandleTimeout >= 1 ? (int)TimeSpan.FromSeconds(legacyWaitHandleTimeout).TotalMilliseconds : Timeout.Infinite;
            // Created signalled and auto-reset, so the first waiter in any process passes at once
            // and each successful wait lets exactly one waiter through until Set is called again.
            _legacyEventWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, LegacyEventWaitHandleName);

            try
            {
                // Another process may already own the named mutex; opening it shares one lock
                // across processes instead of creating a second one.
                _mutex = Mutex.OpenExisting(MutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // A newly created mutex is given full control for everyone so that processes
                // running under other accounts can open and wait on it.
                var security = new MutexSecurity();
                var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                security.AddAccessRule(rule);
                // The caller does not take ownership at creation; ownership is only taken in
                // AcquireAccess.
                _mutex = new Mutex(false, MutexName, out var _);
                _mutex.SetAccessControl(security);
            }
        }

        /// <summary>
        /// Runs the given action after acquiring the locks
        /// </summary>
        /// <param name="action">The action to be called</param>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <exception cref="ObjectDisposedException">Thrown when the instance was already disposed.</exception>
        /// <exception cref="OperationCanceledException">Thrown when the <paramref name="token"/> is cancelled.</exception>
        public void RunWithSynchronizedAccess(Action action, CancellationToken token)
        {
            try
            {
                // ReleaseAccess runs even when acquiring throws; it only releases when the legacy
                // flag is set, so a failed acquire releases nothing twice.
                AcquireAccess(token);
                action();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        /// <summary>
        /// Runs the given function after acquiring the locks
        /// </summary>
        /// <param name="action">The function to be called</param>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <typeparam name="T">The type of object that is returned</typeparam>
        /// <returns>The result of the function call</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance was already disposed.</exception>
        /// <exception cref="OperationCanceledException">Thrown when the <paramref name="token"/> is cancelled.</exception>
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
        /// Runs the given action asynchronously after acquiring the locks.
        /// </summary>
        /// <param name="asyncAction">The async action to be called.</param>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <exception cref="ObjectDisposedException">Thrown when the instance was already disposed.</exception>
        /// <exception cref="OperationCanceledException">Thrown when the <paramref name="token"/> is cancelled.</exception>
        public void RunWithSynchronizedAccess(Func<Task> asyncAction, CancellationToken token)
        {
            try
            {
                AcquireAccess(token);
                // Blocks the calling thread until the async work completes so both locks stay held
                // for its whole duration.
                asyncAction().GetAwaiter().GetResult();
            }
            finally
            {
                ReleaseAccess();
            }
        }

        /// <summary>
        /// Runs the given action asynchrounously after acquiring the locks.
        /// </summary>
        /// <param name="asyncAction">The function to be called.</param>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <typeparam name="T">The type of object that is returned</typeparam>
        /// <returns>The result of the function call.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance was already disposed.</exception>
        /// <exception cref="OperationCanceledException">Thrown when the <paramref name="token"/> is cancelled.</exception>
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
        /// Releases all resouces used by the client access synchronizer.
        /// </summary>
        public void Dispose()
        {
            // Null means never disposed, false means disposing and true means disposed; any value
            // makes a repeat call return at once.
            if (_isDisposed.HasValue)
            {
                return;
            }

            // NOTE: Indicate this instance is about to get disposed so we can't get reached again
            _isDisposed = false;

            try
            {
                _legacyEventWaitHandle.Dispose();
            }
            catch (Exception)
            {
                // ignore exception
            }

            try
            {
                _mutex.Dispose();
            }
            catch (Exception)
            {
                // ignore exception
            }

            // NOTE: Indicate this instance completes the disposing operation
            _isDisposed = true;
        }

        /// <summary>
        /// Acquires the locks in the specific order.
        /// If the legacy event wait handle timeouts then assume the process that was holding it abnormally completed.
        /// In this case do not release the mutex allowing the thread to run without releasing the locks.
        /// </summary>
        /// <param name="token">The cancellation token to monitor for cancellation requests.</param>
        /// <returns><c>True</c> when the lock are acquired, false if the legacy wait handle timeout.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the instance was already disposed.</exception>
        /// <exception cref="OperationCanceledException">Thrown when the <paramref name="token"/> is cancelled.</exception>
        private bool AcquireAccess(CancellationToken token)
        {
            // NOTE: Ensuring that we can not acquire
            // the access after this instance has been disposed
            if (_isDisposed != null)
            {
                // Any non-null state, including a dispose still in progress, rejects new
                // acquisitions.
                throw new ObjectDisposedException("ClientAccessSynchronizer");
            }

            token.ThrowIfCancellationRequested();

            var waitHandleAcquired = false;
            try
            {
                // Waits without a timeout; only the token can end the wait early, and it surfaces
                // as OperationCanceledException.
                waitHandleAcquired = _mutex.WaitOne(token);
                if (!waitHandleAcquired)
                {
                    throw new InvalidOperationException("Unexpected error occurred waiting on mutex");
                }

                return WaitOneWithLegacyWaitHandle(token);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still owned by this thread afterwards, so the legacy
                // handle is awaited just as after a normal acquire.
                waitHandleAcquired = true;
                return WaitOneWithLegacyWaitHandle(token);
            }
            finally
            {
                // NOTE: If we timed out in the wait operation release the mutex since we are mediating for the first access again.

                if (waitHandleAcquired && !_acquiredLegacyWaitHandle)
                {
                    try
                    {
                        // Reached only when the mutex is held but the legacy step did not
                        // complete, such as on cancellation, so the mutex is not left owned.
                        _mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                        // ignore exception
                    }
                }
            }
        }

        /// <summary>
        /// Releases the mutex and the legacy wait handle.
        /// </summary>
        private void ReleaseAccess()
        {
            // After disposal the handles are gone, so nothing is released.
            if (_isDisposed != null)
            {
                return;
            }

            if (_acquiredLegacyWaitHandle)
            {
                try
                {
                    // Signals the auto-reset event again so the next waiter in any process can
                    // pass.
                    _legacyEventWaitHandle.Set();
                }
                catch (Exception)
                {
                    // ignore exception
                }

                // Cleared before releasing the mutex so a later ReleaseAccess without a new
                // acquire does nothing.
                _acquiredLegacyWaitHandle = false;

                try
                {
                    // ReleaseMutex must run on the thread that acquired the mutex; the synchronous
                    // blocking in the Run methods keeps both on the same thread.
                    _mutex.ReleaseMutex();
                }
                catch (Exception)
                {
                    // ignore exception
                }
            }
        }

        /// <summary>
        /// Responsible for executing the wait operation of the legacy wait handle.
        ///
        /// Note: If the legacy wait handle gets closed  unexpectedly, and the legacy timeout has been reached
        ///       Consider that the wait handle has been acquired.
        /// </summary>
        /// <param name="token">The cancellation token to monitor for cancellation requests</param>
        /// <returns><c>True</c> in case it acquired the wait handle</returns>
        private bool WaitOneWithLegacyWaitHandle(CancellationToken token)
        {
            try
            {
                // Returns false only when the timeout passes; cancellation throws instead.
                if (_legacyEventWaitHandle.WaitOne(_legacyWaitHandleTimeout, token))
                {
                    _acquiredLegacyWaitHandle = true;
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // NOTE: Only propagate the exception. The token will be cancelled when the wpf worker is forced to abort
                throw;
            }

            // NOTE: Did not manage to acquire the handle afer the timeout reached
            //       Release it since we are going to consider that the handle
            //       was closed unexpectedly
            _legacyEventWaitHandle.Set();

            // NOTE: In this moment consider we managed to acquire the handle
            //       A flag is used to check if its necessary to release the handle afterwards
            _acquiredLegacyWaitHandle = true;
            // This method never returns false; a timeout is treated the same as a successful
            // acquire.
            return true;
        }
    }
}
