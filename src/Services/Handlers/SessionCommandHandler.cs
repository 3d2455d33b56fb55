/*
 * Exposes session refresh as a command handler. The typed HandleAsync runs
 * RefreshSessionHelper.RefreshSessionAsync inside
 * ClientAccessSynchronizer.RunWithSynchronizedAccess and wraps the outcome in a completed task.
 * The non-generic ICommandHandler entry point routes an exact RefreshSessionCommand to it.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models.Commands;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services.Handlers
{
    // Intentionally internal - provides session commands (RefreshSession) using ClientAccessSynchronizer and CancellationToken.
    internal class SessionCommandHandler : ICommandHandler<RefreshSessionCommand, RefreshSessionResult>, ICommandHandler
    {
        private readonly ILogger _logger;
        private readonly ClientAccessSynchronizer _accessSynchronizer;
        private readonly RefreshSessionHelper _refreshSessionHelper;


        public SessionCommandHandler(ILogger logger, ClientAccessSynchronizer accessSynchronizer,
            RefreshSessionHelper refreshSessionHelper)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _accessSynchronizer = accessSynchronizer ?? throw new ArgumentNullException(nameof(accessSynchronizer));
            _refreshSessionHelper = refreshSessionHelper ?? throw new ArgumentNullException(nameof(refreshSessionHelper));
        }


        /// <summary>
        /// Because result is typed RefreshSessionResult, RunWithSynchronizedAccess returns the
        /// finished result rather than a task. This method therefore does all its work before
        /// returning and only wraps the value with Task.FromResult.
        /// </summary>
        public Task<RefreshSessionResult> HandleAsync(RefreshSessionCommand command, CancellationToken cancellationToken)
        {
            var result = new RefreshSessionResult();

            try
            {
                // The command's fields are passed through unchanged, and the same cancellation
                // token governs both the synchronizer and the refresh.
                result = _accessSynchronizer.RunWithSynchronizedAccess(async () =>
                {
                    return await _refreshSessionHelper.RefreshSessionAsync(command.SessionId, command.RequestTimeout,
                        command.DesiredValidTimeOfAuthenticationToken, command.ForceRefresh, cancellationToken);
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                // If the synchronizer or the helper throws, the default result created above is
                // returned, with only Exception and the reporting tag set.
                _logger.Error($"Error occurred in session handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.HandleAsync.RefreshSession";
            }

            return Task.FromResult(result);
        }

        async Task<CommandResult> ICommandHandler.HandleAsync(Command command, CancellationToken cancellationToken)
        {
            // The check compares exact types, so a subclass of RefreshSessionCommand is rejected
            // with NotSupportedException.
            if (command.GetType() == typeof(RefreshSessionCommand))
            {
                return await HandleAsync((RefreshSessionCommand)command, cancellationToken);
            }

            throw new NotSupportedException($"The '{command.GetType().Name}' command can't be handled by '{typeof(SessionCommandHandler).Name}'");
        }
    }
}
