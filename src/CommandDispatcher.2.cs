using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Welnodor.WebPortalClient.Models.Commands;

namespace Welnodor.WebPortalClient
{    
    /// <summary>
    /// <para>
    /// Dispatcher that decouples sending commands from receiving the response by using a queue that bridges the
    /// sending and the receiving of the two parts.
    /// </para>
    /// <para>
    /// The dispatcher handles submitting commands in arbitrary sequence.
    /// Execution is done in a one-at-a-time fashion to avoid problems
    /// in multithreaded command handling (e.g. avoid writing to the database at the same time).
    /// Equal commands that are still pending are consolidated into a single operation whose result is
    /// shared by all senders.
    /// </para>
    /// </summary>
    internal class CommandDispatcher : IDisposable
    {
        /// <summary>
        /// One handler per concrete command type; the type is looked up with GetType, so a derived
        /// command needs its own registration.
        /// </summary>
        private readonly ConcurrentDictionary<Type, ICommandHandler> _handlers;
        private readonly BlockingCollection<CommandOperation> _commandQueue;
        /// <summary>
        /// Keyed with a value comparer so equal commands from different senders map to the same
        /// pending operation.
        /// </summary>
        private readonly ConcurrentDictionary<Command, CommandOperation> _pendingCommands;
        private readonly CancellationTokenSource _cts;
        private readonly Task _backgroundTask;
        private readonly int _commandQueueDisposalTimeout;
        
        private long _commandOperationId;
        /// <summary>
        /// Null means live, false means disposing, true means disposed; any value makes SendAsync
        /// return an error result.
        /// </summary>
        private bool? _isDisposed;

        public CommandDispatcher(int commandQueueDisposalTimeout)
        {
            // The setting is in seconds; zero or negative means waiting forever. For example, 5
            // becomes 5000 milliseconds.
            _commandQueueDisposalTimeout = commandQueueDisposalTimeout >= 1 ?
                (int) TimeSpan.FromSeconds(commandQueueDisposalTimeout).TotalMilliseconds :
                Timeout.Infinite;

            _handlers = new ConcurrentDictionary<Type, ICommandHandler>();
            _commandQueue = new BlockingCollection<CommandOperation>(new ConcurrentQueue<CommandOperation>());
            _pendingCommands = new ConcurrentDictionary<Command, CommandOperation>(new CommandEqualityComparer());
            _cts = new CancellationTokenSource();
            // Unwrap makes the stored task represent the whole async loop rather than only its
            // first synchronous part, so Dispose waits for the loop.
            _backgroundTask = Task.Factory
                .StartNew(() => ProcessQueueAsync(), TaskCreationOptions.LongRunning)
                .Unwrap();
        }

        public void RegisterHandler<TCommand, TResult>(ICommandHandler<TCommand, TResult> handler)
            where TCommand : Command<TResult>
            where TResult : CommandResult, new()
        {
            var type = typeof(TCommand);
            if (!_handlers.TryAdd(type, handler))
            {
                // A second registration for one command type throws instead of replacing the first
                // handler.
                throw new InvalidOperationException($"The handler for the '{type.Name}' command is already registered");
            }
        }

        public Task<TResult> SendAsync<TCommand, TResult>(TCommand command)
            where TCommand : Command<TResult>
            where TResult : CommandResult, new()
            => SendAsync<TCommand, TResult>(command, CancellationToken.None);

        public async Task<TResult> SendAsync<TCommand, TResult>(TCommand command, CancellationToken token)
            where TCommand : Command<TResult>
            where TResult : CommandResult, new()
        {
            // If disposing or disposed => return response immediately.
            // Ignore the risk of concurrent disposing, this is not a valid use case.
            if (_isDisposed.HasValue)
            {
                var earlyExitResult = new TResult();
                earlyExitResult.Exception = new ObjectDisposedException(nameof(CommandDispatcher));
                earlyExitResult.ErrorMessage = "CommandDispatcher is disposing or already disposed.";
                earlyExitResult.ErrorReportingAdditionalMessage =
                    "WebPortalClient.CommandDispatcher.SendAsync.Disposed";
                return earlyExitResult;
            }
            
            // The fresh id tells whether GetOrAdd stored this call's operation or returned one
            // already pending.
            var id = Interlocked.Increment(ref _commandOperationId);
            TResult finalResult = default;
            // The new operation is built on every call, but only the one that wins GetOrAdd is
            // queued and run.
            var operation = _pendingCommands.GetOrAdd(command, new CommandOperation(id, command));
            var isConsolidatedCommand = operation.Id != id;
            if (!isConsolidatedCommand)
            {
                // We want to execute the operation even though the sender has been cancelled,
                // so not taking the token here.
                
                // This is concurrent collection so no locking is required
                try
                {
                    // Add throws once CompleteAdding has run, which turns a send during disposal
                    // into an error result.
                    _commandQueue.Add(operation);
                }
                catch (Exception exception)
                {
                    var earlyExitResult = new TResult();
                    earlyExitResult.IsConsolidated = isConsolidatedCommand;
                    earlyExitResult.Exception = exception;
                    earlyExitResult.ErrorMessage = "CommandDispatcher is disposing or already disposed.";
                    earlyExitResult.ErrorReportingAdditionalMessage =
                        "WebPortalClient.CommandDispatcher.SendAsync.Disposed";
                    return earlyExitResult;
                }
            }
            
            // Whether we enqueue the operation or use the existing operation, we await it.
            try
            {
                // The token only stops this sender waiting; the shared operation still runs for
                // other senders.
                var commandResult = await operation.Await(token) as TResult;
                
                if (isConsolidatedCommand)
                {
                    // Consolidated senders get a copy, so changing IsConsolidated does not alter
                    // the result seen by the original sender.
                    commandResult = commandResult!.Copy() as TResult;
                    commandResult!.IsConsolidated = isConsolidatedCommand;
                }
                finalResult = commandResult;
            }
            catch (TaskCanceledException exception)
            {
                var result = new TResult();
                result.IsConsolidated = isConsolidatedCommand;
                result.Exception = exception;
                result.ErrorMessage = "Command operation was cancelled.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Cancelled";
                return result;
            }
            catch (Exception exception)
            {
                var result = new TResult();
                result.IsConsolidated = isConsolidatedCommand;
                result.Exception = exception;
                result.ErrorMessage = "Command operation faulted with an unexpected error.";
                result.ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Exception";
                return result;
            }
            finally
            {
                // Remove the pending command regardless of success, cancellation or exception.
                if (!isConsolidatedCommand)
                {
                    // Only the sender that queued the operation removes it, so a later equal
                    // command starts a new operation after this one ends.
                    _pendingCommands.TryRemove(operation.Command, out _);
                }
            }

            return finalResult;
        }

        public void Dispose()
        {
            if (!_isDisposed.HasValue)
            {
                // Set to disposing first so that concurrent sends fail early while the queue is
                // shutting down.
                _isDisposed = false;

                try
                {
                    // Adding is stopped before cancelling so no new operation is queued while the
                    // loop exits.
                    _commandQueue.CompleteAdding();
                    _cts.Cancel();
                    // A wait that times out returns false without throwing, and disposal goes on
                    // regardless.
                    _backgroundTask.Wait(_commandQueueDisposalTimeout);
                }
                catch (Exception)
                {
                    // Ignore it, probably timeout, nothing left to do here.
                }
                finally
                {
                    _commandQueue.Dispose();
                    _cts.Dispose();
                    // Senders still waiting are released by cancellation, as the loop may have
                    // exited before handling their operations.
                    foreach (var pendingCommand in _pendingCommands.Values)
                    {
                        pendingCommand.Cancel();
                    }
                }

                _isDisposed = true;
            }
        }

        private async Task ProcessQueueAsync()
        {
            try
            {
                foreach (var operation in _commandQueue.GetConsumingEnumerable(_cts.Token))
                {
                    // Use a new result by default, each handler has to deal with setting exceptions.
                    var result = Activator.CreateInstance(operation.Command.ResultType) as CommandResult;
                    
                    try
                    {
                        if (_handlers.TryGetValue(operation.Command.GetType(), out var handler))
                        {
                            result = await handler.HandleAsync(operation.Command, _cts.Token);
                        }
                    }
                    catch (Exception exception)
                    {
                        // If the handler throws, the exception goes on the default result, so
                        // senders receive a result object, not a faulted task.
                        result.Exception = exception;
                    }
                    finally
                    {
                        // Any failure after cancellation is reported as cancelled, whatever the
                        // handler set.
                        if (!result.IsSuccess() && _cts.Token.IsCancellationRequested)
                        {
                            // Report the failure as a cancellation.
                            // This avoids writing a special internal error message
                            // for cancellation in each handler.
                            operation.Cancel();
                        }
                        else
                        {
                            operation.SetResult(result);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // when the background task is cancelled. Not a problem.
            }
            catch (ObjectDisposedException)
            {
                // when the repository providing dependencies is disposed. Not a problem.
            }
        }
    }
}
