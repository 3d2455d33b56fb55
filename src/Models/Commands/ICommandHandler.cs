/*
 * A handler can be called through the untyped interface or, through the generic one, with a typed
 * command and a typed result. The generic HandleAsync hides the untyped one, so which is called
 * depends on the static type used.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Models.Commands
{
    internal interface ICommandHandler
    {
        Task<CommandResult> HandleAsync(Command command, CancellationToken token);
    }

    internal interface ICommandHandler<TCommand, TResult> : ICommandHandler
        where TCommand : Command<TResult>
        where TResult : CommandResult, new()
    {
        new Task<TResult> HandleAsync(TCommand command, CancellationToken token);
    }
}
