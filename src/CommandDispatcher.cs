/*
 * Queues commands for one background consumer that routes each command, by its concrete type, to a
 * registered handler and lets callers await the outcome. SendAsync records every command in a
 * pending map keyed by a command comparer. A caller whose equal command is already pending does
 * not enqueue it again; it awaits the same operation and receives a copy of that result marked
 * consolidated. ProcessQueueAsync runs on a task started in the constructor and completes or
 * cancels each operation. Dispose closes the queue, stops the loop, waits up to the configured
 * timeout, then cancels operations still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Welnodor.WebPortalClient.Models.Commands;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Provides a simple and lightweight way to dispatch commands to corresponding handlers
    /// </summary>
    /// <remarks>
    /// Follows the Command Design Pattern <see href="https://en.wikipedia.org/wiki/Command_pattern"/>.
    /// In essence it allows us to separate the command filling processes from the command handling.
    /// This Dispatcher implementation is thread-safe.
    /// </remarks>
    internal class CommandDispatcher : IDisposable
    {
        /// <summary>
        /// One handler per concrete command type; lookups use the exact runtime type, so a handler
        /// registered for a base type will not match.
        /// </summary>
        readonly ConcurrentDictionary<Type, ICommandHandler> _handlers;
        readonly BlockingCollection<CommandOperation> _commandQueue;
        /// <summary>
        /// Uses CommandEqualityComparer, so equal commands share one operation until the caller
        /// that created it removes the entry.
        /// </summary>
        readonly ConcurrentDictionary<Command, CommandOperation> _pendingCommands;
        readonly CancellationTokenSource _cts;
        readonly Task _backgroundTask;
        readonly int _commandQueueDisposalTimeout = Timeout.Infinite;
        long _commandOperationId = 0;
        /// <summary>
        /// Null means live, false means disposing and true means disposed; SendAsync refuses work
        /// in both non-null states.
        /// </summary>
        bool? _isDisposed = null;

        public CommandDispatcher(int commandQueueDisposalTimeout)
        {
            // Seconds are converted to milliseconds for Task.Wait, so 5 becomes 5000. Any value
            // below 1, such as 0, waits without limit.
            _commandQueueDisposalTimeout = (commandQueueDisposalTimeout >= 1) ? (int)TimeSpan.FromSeconds(commandQueueDisposalTimeout).TotalMilliseconds : Timeout.Infinite;
            _handlers = new ConcurrentDictionary<Type, ICommandHandler>();
            _commandQueue = new BlockingCollection<CommandOperation>(new ConcurrentQueue<CommandOperation>());
            _pendingCommands = new ConcurrentDictionary<Command, CommandOperation>(new CommandEqualityComparer());
            _cts = new CancellationTokenSource();
            // Unwrap makes _backgroundTask follow the whole async loop rather than the outer task,
            // which ends at the loop's first await.
            _backgroundTask = Task.Factory.StartNew(() => ProcessQueueAsync(), TaskCreationOptions.LongRunning).Unwrap();
        }

        public void RegisterHandler<TCommand, TResult>(ICommandHandler<TCommand, TResult> handler) where TCommand : Command<TResult> where TResult : CommandResult, new()
        {
            Type type = typeof(TCommand);

            // A second registration for the same command type throws instead of replacing the
            // first handler.
            if(!_handlers.TryAdd(type, handler))
            {
                throw new InvalidOperationException($"The handler for the '{type.Name}' command is already registered");
            }
        }

        public Task<TResult> SendAsync<TCommand, TResult>(TCommand command) where TCommand : Command<TResult> where TResult : CommandResult, new()
        {
            return SendAsync<TCommand, TResult>(command, CancellationToken.None);
        }

        public async Task<TResult> SendAsync<TCommand, TResult>(TCommand command, CancellationToken token)
            where TCommand : Command<TResult>
            where TResult : CommandResult, new()
        {
            if(_isDisposed is not null)
            {
                return new TResult()
                {
                    Exception = new ObjectDisposedException("CommandDispatcher"),
                    ErrorMessage = "CommandDispatcher is disposing or already disposed.",
                    ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Disposed",
                };
            }

            // Each call gets a unique id. If the stored operation carries a different id, an equal
            // command was already pending and this call joins it.
            long operationId = Interlocked.Increment(ref _commandOperationId);
            TResult finalResult = default;
            CommandOperation commandOperation = _pendingCommands.GetOrAdd(command, new CommandOperation(operationId, command));
            bool isConsolidatedCommand = !(commandOperation.Id == operationId);

            if (!isConsolidatedCommand)
            {
                try
                {
                    // Add throws once CompleteAdding has run or the queue is disposed; that
                    // failure is turned into an error result.
                    _commandQueue.Add(commandOperation);
                }
                catch (Exception ex)
                {
                    return new TResult()
                    {
                        IsConsolidated = isConsolidatedCommand,
                        Exception = ex,
                        ErrorMessage = "CommandDispatcher is disposing or already disposed.",
                        ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Disposed"
                    };
                }
            }

            try
            {
                finalResult = await commandOperation.Await(token) as TResult;

                if (isConsolidatedCommand)
                {
                    // Joining callers receive a copy, so setting IsConsolidated does not alter the
                    // result instance returned to the creating caller.
                    finalResult = finalResult.Copy() as TResult;
                    finalResult.IsConsolidated = isConsolidatedCommand;
                }
            }
            catch (TaskCanceledException ex)
            {
                return new TResult()
                {
                    IsConsolidated = isConsolidatedCommand,
                    Exception = ex,
                    ErrorMessage = "Command operation was cancelled.",
                    ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Cancelled"
                };
            }
            catch (Exception ex)
            {
                return new TResult()
                {
                    IsConsolidated = isConsolidatedCommand,
                    Exception = ex,
                    ErrorMessage = "Command operation faulted with an unexpected error.",
                    ErrorReportingAdditionalMessage = "WebPortalClient.CommandDispatcher.SendAsync.Exception"
                };
            }
            finally
            {
                if(!isConsolidatedCommand)
                {
                    // Only the creating caller removes the entry, so a later equal command starts
                    // a fresh operation once this one has finished.
                    _pendingCommands.TryRemove(commandOperation.Command, out CommandOperation commandOperationRemoved);
                }
            }

            return finalResult;
        }

        public void Dispose()
        {
            if(_isDisposed is null)
            {
                _isDisposed = false;

                try
                {
                    // CompleteAdding comes first so that no new operations are accepted while the
                    // loop is being cancelled.
                    _commandQueue.CompleteAdding();
                    _cts.Cancel();
                    // The wait is bounded by the timeout; any exception it raises is swallowed so
                    // that cleanup in the finally block still runs.
                    _backgroundTask.Wait(_commandQueueDisposalTimeout);
                }
                catch (Exception) { }
                finally
                {
                    _commandQueue.Dispose();
                    _cts.Dispose();

                    // Operations that were never completed are cancelled so that callers still
                    // awaiting them do not hang.
                    foreach(CommandOperation commandOperation in _pendingCommands.Values)
                    {
                        //Inform caller sites of this command dispatcher object disposal
                        commandOperation.Cancel();
                    }
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Simple command queue consumer
        /// </summary>
        async Task ProcessQueueAsync()
        {
            try
            {
                foreach (CommandOperation commandOperation in _commandQueue.GetConsumingEnumerable(_cts.Token))
                {
                    // A default result is built from the command's ResultType. If no handler is
                    // registered, this empty result is delivered unchanged; if the handler throws,
                    // the exception is stored in it.
                    CommandResult result = Activator.CreateInstance(commandOperation.Command.ResultType) as CommandResult;

                    try
                    {
                        if (_handlers.TryGetValue(commandOperation.Command.GetType(), out ICommandHandler commandHandler))
                        {
                            result = await commandHandler.HandleAsync(commandOperation.Command, _cts.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Exception = ex;
                    }
                    finally
                    {
                        // A failed result produced after cancellation was requested cancels the
                        // operation; successful results are still delivered even during shutdown.
                        if (!result.IsSuccess() && _cts.Token.IsCancellationRequested)
                        {
                            commandOperation.Cancel();
                        }
                        else
                        {
                            commandOperation.SetResult(result);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
