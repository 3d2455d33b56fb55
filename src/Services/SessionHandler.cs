/*
 * Refreshes one stored session's tokens in response to a refresh command. HandleAsync runs
 * RefreshSessionAsync through the access synchronizer. RefreshSessionAsync works in three stages:
 * read the session from client storage and decide whether a refresh is needed, call the portal's
 * refresh-token endpoint, then validate the session and write it back. Failures at each stage are
 * recorded on the returned RefreshSessionResult rather than rethrown. The non-generic
 * ICommandHandler entry accepts only RefreshSessionCommand and throws NotSupportedException for
 * anything else.
 */
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using System;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Implements handling for Session related client commands.
    /// </summary>
    internal class SessionHandler :
        ICommandHandler<RefreshSessionCommand, RefreshSessionResult>,
        ICommandHandler
    {
        /// <summary>
        /// Logger used for logging.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The <see cref="ClientAccessSynchronizer"/> instance to use.
        /// </summary>
        private readonly ClientAccessSynchronizer _accessSynchronizer;

        /// <summary>
        /// Client side data storage.
        /// </summary>
        private readonly IRepositoryProvider _provider;

        /// <summary>
        /// Client side storage for session information.
        /// </summary>
        private readonly SessionRepository _sessionRepository;

        /// <summary>
        /// Configuration values used when handling command requests.
        /// </summary>
        private readonly IWebPortalConfig _config;

        /// <summary>
        /// The WebPortalApiClient used to send API requests.
        /// </summary>
        private readonly WebPortalApiClient _apiClient;


        /// <summary>
        /// Creates a new instance of <see cref="SessionHandler"/> for the supplied paramenters.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> to be used when logging.</param>
        /// <param name="accessSynchronizer">The <see cref="ClientAccessSynchronizer"/> to be used.</param>
        /// <param name="provider">Client side <see cref="IRepositoryProvider"/>.</param>
        /// <param name="config">Configuration used for handling requests.</param>
        /// <param name="apiClient">Access to the remote WebPortal API.</param>
        /// <exception cref="ArgumentNullException">Thrown if an invalid parameter value is specified.</exception>
        public SessionHandler(ILogger logger, ClientAccessSynchronizer accessSynchronizer, IRepositoryProvider provider, IWebPortalConfig config, WebPortalApiClient apiClient)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _accessSynchronizer = accessSynchronizer ?? throw new ArgumentNullException(nameof(accessSynchronizer));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            // The provider null check on the line before must stay first; otherwise a null
            // provider would fail here with a NullReferenceException instead of an
            // ArgumentNullException.
            _sessionRepository = _provider.SessionRepository;
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }


        /// <inheritdoc/>
        public Task<RefreshSessionResult> HandleAsync(RefreshSessionCommand command, CancellationToken cancellationToken)
        {
            // The result is created before the try so the catch block has an object to attach the
            // exception to when the synchronized call throws.
            var result = new RefreshSessionResult();

            try
            {
                // HandleAsync is not async and returns Task.FromResult, so any waiting happens
                // inside RunWithSynchronizedAccess; its return value replaces the placeholder
                // result. All command settings and the token are forwarded unchanged.
                result = _accessSynchronizer.RunWithSynchronizedAccess(
                    async () => await RefreshSessionAsync(command.SessionId, command.RequestTimeout, command.DesiredValidTimeOfAuthenticationToken, command.ForceRefresh, cancellationToken),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // On this path the result keeps its default field values apart from the exception
                // and the error-reporting tag.
                _logger.Error($"Error occurred in session handler. {ex}");
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.HandleAsync.RefreshSession";
            }

            return Task.FromResult(result);
        }

        /// <inheritdoc/>
        async Task<CommandResult> ICommandHandler.HandleAsync(Command command, CancellationToken cancellationToken)
        {
            // The check is an exact type comparison, so a type derived from RefreshSessionCommand
            // is not routed here and reaches the NotSupportedException.
            if (command.GetType() == typeof(RefreshSessionCommand)) return await HandleAsync((RefreshSessionCommand)command, cancellationToken);
            throw new NotSupportedException($"The '{command.GetType().Name}' command can't be handled by '{nameof(SessionHandler)}'");
        }

        /// <summary>
        /// Executes a session refresh request.
        /// </summary>
        /// <param name="sessionId">The session ID.</param>
        /// <param name="requestTimeout">The optional request timeout for a single session refresh request.</param>
        /// <param name="desiredValidTimeOfAuthenticationToken">The optional time span the session has to be valid for by the time the result of this method is returned.</param>
        /// <param name="forceRefresh">If set to true then forces session refresh request execution even if not necessary.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation. Note: Setting a cancellation token does not guarantee that the request is really cancelled.</param>
        private async Task<RefreshSessionResult> RefreshSessionAsync(long sessionId, TimeSpan? requestTimeout, TimeSpan? desiredValidTimeOfAuthenticationToken, bool forceRefresh, CancellationToken cancellationToken)
        {
            // This single result collects flags and error details across the read, request and
            // write stages, and is returned from whichever stage stops the flow.
            var result = new RefreshSessionResult();

            #region Check if session refresh is required
            Session session;
            try
            {
                // A missing session is not an error: the result carries the null session and no
                // exception, and no request is sent.
                session = _sessionRepository.Get(sessionId);
                if (session == null)
                {
                    return new RefreshSessionResult(session, false, false, false, null); // Return empty result
                }

                // Unless the caller forces it, the session itself decides from the desired
                // validity span whether a refresh is due; a null span is passed through unchanged.
                if (!forceRefresh && !session.ShouldRefreshToken(desiredValidTimeOfAuthenticationToken))
                {
                    return new RefreshSessionResult(session, false, false, false, null); // No refresh required
                }

                // These are set only after both early-exit checks have passed.
                result.Session = session;
                result.RefreshRequired = true;
            }
            catch (Exception ex)
            {
                // A failure to read storage is marked critical and returns at once, before any
                // network request is made.
                _logger.Error($"Error reading session from client storage (SessionId={sessionId}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_DBReadException");

                result.IsCriticalError = true;
                result.ErrorMessage = "Error reading session from client storage.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.DBReadException";
                return result;
            }
            #endregion

            #region Try to refresh session
            // This stays null unless the reply succeeds; it is read only under the
            // TokenRefreshRequestSucceeded guard in the update stage.
            RefreshTokenResponse? response = null;

            try
            {
                // Checking cancellation before sending lets a cancellation that has already
                // happened take the OperationCanceledException path without making a request.
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("Session refresh required");

                _logger.Debug($"Sending refresh session request (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                // This is an OAuth-style refresh_token grant using the configured client ID and
                // the stored refresh token. The request context is looked up by session ID, and
                // requestTimeout applies to this single request.
                var reply = await _apiClient.RefreshToken(new RefreshTokenRequest()
                {
                    ClientId = _config.ClientId,
                    GrantType = "refresh_token",
                    RefreshToken = session.RefreshToken
                }, _apiClient.ContextProvider.GetContext(session.Id), cancellationToken, requestTimeout);

                if (reply.IsSuccess())
                {
                    _logger.Debug($"Refresh session request succeeded (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, RequestId={reply.RequestId})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RefreshSucceeded(AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");
                    result.TokenRefreshRequestSucceeded = true;
                    // The refresh time is recorded in UTC, and the invalid-token flag is cleared
                    // to null (unknown) rather than set to false.
                    session.LastRefresh = DateTimeOffset.UtcNow;
                    session.IsRefreshTokenInvalid = null; // Reset value invalid was true
                    response = reply.Content;
                }
                else
                {
                    // Only a 400 reply marks the token invalid; other failure statuses leave the
                    // flag as it was.
                    if (reply.HasStatusCode(System.Net.HttpStatusCode.BadRequest))
                    {
                        // WebPortal responds with 400/BadRequest when the provided refresh token is not valid.
                        session.IsRefreshTokenInvalid = true;
                    }

                    _logger.Warn($"Refresh session request failed (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, RequestId={reply.RequestId}). {reply.GetFormattedErrorMessage(true)}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_Request");
                    // A null flag counts as valid here, so RefreshTokenValid is false only after a
                    // 400 reply.
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RefreshFailed(AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={sessionId}, SessionUUID={session.SessionUuid}, RefreshTokenValid={!session.IsRefreshTokenInvalid.GetValueOrDefault(false)})");

                    // A failed reply does not return. Flow continues into the update stage, so the
                    // changed IsRefreshTokenInvalid flag is still validated and saved.
                    result.TokenRefreshRequestSucceeded = false;
                    result.ErrorMessage = "Failed to refresh session.";
                    result.Exception = new FailedRequestException(reply.GetFormattedErrorMessage(true), null);
                    result.ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage;
                }
            }
            catch (OperationCanceledException ocEx)
            {
                // Cancellation returns without writing the session, sets no ErrorMessage and logs
                // no statistic, which keeps it apart from real failures.
                _logger.Debug($"Refresh session request cancelled (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                result.Exception = ocEx;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.Cancelled";
                return result;
            }
            catch (Exception ex)
            {
                // Unlike an unsuccessful reply, an exception during the request returns here, so
                // nothing changed on the session in memory is saved.
                _logger.Warn($"Refresh session request failed (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_RequestException");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync RequestFailedWithException(AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");

                result.ErrorMessage = "Refresh session request failed with exception.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.RequestFailedWithException";
                return result;
            }
            #endregion

            #region Try to update session db
            try
            {
                // New tokens are copied only when the request succeeded; after a failed reply the
                // stored tokens are kept and validated as they are.
                if (result.TokenRefreshRequestSucceeded)
                {
                    session.AccessToken = response.AccessToken;
                    session.RefreshToken = response.RefreshToken;
                    session.SessionToken = response.SessionToken ?? session.SessionToken; // Some refresh responses don't include a new session token so we need to keep the old one in this case.
                }

                // EnsureValid runs on both the success and the failed-reply paths.
                // TokenValidationSucceeded becomes true only if it does not throw.
                session.EnsureValid();
                result.TokenValidationSucceeded = true;

                // Saving comes after validation, so a session that fails validation is never
                // written to storage.
                _sessionRepository.AddOrUpdate(session);

                if (result.TokenRefreshRequestSucceeded)
                {
                    _logger.Debug("Session refresh succeeded");
                }
            }
            catch (ValidationException valEx)
            {
                // Validation failure is not marked critical, and the session is not saved because
                // the exception is thrown before AddOrUpdate runs.
                _logger.Error($"Received an invalid session (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {valEx}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync TokenValidationFailed(AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_TokenValidation");

                result.TokenValidationSucceeded = false;
                result.ErrorMessage = "Received invalid session.";
                result.Exception = valEx;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.Validation";
            }
            catch (Exception ex)
            {
                // If AddOrUpdate throws after validation passed, the result ends with both
                // TokenValidationSucceeded true and IsCriticalError true.
                _logger.Error($"Error writing session to client storage (AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionHandler.RefreshSessionAsync DatabaseWriteFailed(AccountId={session.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(session.UserId)}, SessionId={sessionId}, SessionUUID={session.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionHandler_RefreshSession_DBWriteException");

                result.IsCriticalError = true;
                result.ErrorMessage = "Error writing session to client storage.";
                result.Exception = ex;
                result.ErrorReportingAdditionalMessage = "WebPortalClient.SessionHandler.RefreshSessionAsync.DBWriteException";
            }
            #endregion

            // Example: a 400 reply with stored tokens that still validate gives
            // TokenRefreshRequestSucceeded false, TokenValidationSucceeded true and ErrorMessage
            // "Failed to refresh session.", and the session is saved with IsRefreshTokenInvalid
            // set to true.
            return result;
        }
    }
}
