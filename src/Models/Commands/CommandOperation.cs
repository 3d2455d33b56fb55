/*
 * Tracks one pending command by id and lets any number of callers await its single outcome, set
 * once through SetResult or Cancel. The TaskCompletionSource runs continuations asynchronously, so
 * awaiting code does not run inside the caller of SetResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CommandOperation
    {
        #region Fields

        private readonly TaskCompletionSource<CommandResult> _tcs;
        /// <summary>
        /// Kept beside the task so Await can hand the value back directly once the task has
        /// finished.
        /// </summary>
        private CommandResult _result;

        #endregion

        #region Constructor

        public CommandOperation(long id, Command command)
        {
            Id = id;
            Command = command;
            _tcs = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        #endregion

        #region Properties

        public long Id { get; private set; }

        public Command Command { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// A successfully finished task yields a fresh completed task, and a cancelled one throws
        /// at once instead of returning a cancelled task. Otherwise the caller's token is tied to
        /// the shared completion source, so one caller cancelling cancels the operation for every
        /// awaiter.
        /// </summary>
        public Task<CommandResult> Await(CancellationToken token)
        {
            if (_tcs.Task.IsCompleted && _tcs.Task.Status == TaskStatus.RanToCompletion)
            {
                return Task.FromResult(_result);
            }

            if (_tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException(_tcs.Task);
            }

            // A default token can never be cancelled, so no callback is registered for it.
            if (!_tcs.Task.IsFaulted && !token.Equals(CancellationToken.None))
            {
                token.Register(() => {
                    try 
                    {
                        if (!_tcs.Task.IsCompleted) 
                        {
                            _tcs.TrySetCanceled(); 
                        }
                    }
                    catch (ObjectDisposedException) 
                    {
                    }
                }, false);
            }

            return _tcs.Task;
        }

        public void SetResult(CommandResult result)
        {
            try
            {
                // Stored before the task completes, so Await's fast path sees the value.
                _result = result;
                _tcs.TrySetResult(_result);
            }
            catch (ObjectDisposedException) { }
        }

        public void Cancel()
        {
            try
            {
                // TrySet calls do nothing once the task has an outcome, so whichever of SetResult
                // or Cancel runs first wins.
                _tcs.TrySetCanceled();
            }
            catch (ObjectDisposedException) { }
        }

        #endregion
    }
}
