using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using System;
using System.Threading;
using System.Threading.Tasks;
using IoC = DentalConfig.ErrorReporting;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Implements managing sessions.
    /// <para>This type is thread-safe.</para>
    /// </summary>
    internal class SessionService : IDisposable
    {
        /// <summary>
        /// Logger used for logging.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Configuration values used for sessions and sesion refresh request behavior.
        /// </summary>
        private readonly IWebPortalConfig _config;

        /// <summary>
        /// Client side storage for account information.
        /// </summary>
        private readonly AccountRepository _accountRepository;

        /// <summary>
        /// Client side storage for session information.
        /// </summary>
        private readonly SessionRepository _sessionRepository;

        /// <summary>
        /// The <see cref="CommandDispatcher"/> instance to use.
        /// </summary>
        private readonly CommandDispatcher _commandDispatcher;

        /// <summary>
        /// Internal timer to evaluate sessions and trigger refresh.
        /// </summary>
        private readonly SessionEvaluation _sessionEvaluation;

        /// <summary>
        /// True, if object is disposed or about to be disposed.
        /// </summary>
        private bool? _isDisposed;


        /// <summary>
        /// Used to notify that the WebPortalClient encountered an error performing a user initiated or scheduled activity, but appears to be in a valid state.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Used to notify that regarding an authenticated account this client is not able to maintain identity and the account needs to be authenticated again.
        /// </summary>
        public event EventHandler<AccountLoginSuggestedEventArgs> LoginSuggested;

        /// <summary>
        /// Used to notify that the session on the WebPortal this this client communicates with expired.
        /// </summary>
        public event EventHandler<SessionExpiredEventArgs> SessionExpired;

        /// <summary>
        /// Used to notify that a session's access token gets successfully refreshed.
        /// </summary>
        public event EventHandler<TokenRefreshSucceededEventArgs> TokenRefreshSucceeded;

        /// <summary>
        /// Used to notify that a session's access token could not be refreshed.
        /// </summary>
        public event EventHandler<TokenRefreshFailedEventArgs> TokenRefreshFailed;


        /// <summary>
        /// Creates a new instance of <see cref="SessionService"/> for the supplied paramenters.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> to be used when logging.</param>
        /// <param name="config">Configuration used for session handling.</param>
        /// <param name="provider">Client side <see cref="IRepositoryProvider"/>.</param>
        /// <param name="commandDispatcher">The <see cref="CommandDispatcher"/> instance to use.</param>
        /// <exception cref="ArgumentNullException">Thrown if an invalid parameter value is specified.</exception>
        public SessionService(ILogger logger, IWebPortalConfig config, IRepositoryProvider provider, CommandDispatcher commandDispatcher)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));

            // Both values come from configuration in seconds. For example, a setting of 300 gives
            // a first run after five minutes.
            var dueTime = TimeSpan.FromSeconds(_config.SessionTimerDefaultDueTime);
            var interval = TimeSpan.FromSeconds(config.SessionTimerDefaultDueTime);
            // The evaluation gets this service as its owner, so its scheduled refreshes can go
            // through the same dispatch path as manual ones.
            _sessionEvaluation = new(logger, config, provider, this, dueTime, interval);

            // Forward events
            _sessionEvaluation.ClientError += OnClientError;
            // Events from the evaluation are raised again from this service, so subscribers only
            // need to attach here.
            _sessionEvaluation.LoginSuggested += OnLoginSuggested;
            _sessionEvaluation.SessionExpired += OnSessionExpired;
            _sessionEvaluation.TokenRefreshFailed += OnTokenRefreshFailed;
            _sessionEvaluation.TokenRefreshSucceeded += OnTokenRefreshSucceeded;
        }


        /// <summary>
        /// True, if this instance is disposed or about to be disposed.
        /// </summary>
        public bool IsDisposedOrDisposing
        {
            // A value of false means disposal is in progress, and true means it is done. Both
            // count, so new work is refused as soon as disposal starts.
            get => _isDisposed.HasValue;
        }

        /// <summary>
        /// Used to determine if the session evaluation timer is currently running or scheduled to run.
        /// </summary>
        public bool IsSessionEvaluationRunningOrScheduledToRun
        {
            // Read straight from the evaluation; no lock is taken here.
            get => _sessionEvaluation.IsRunningOrScheduledToRun;
        }


        /// <summary>
        /// Creates a new session instance using the provided session properties.
        /// <para>This method only creates a new <see cref="Session"/> instance. The returned instance is not persisted in client storage.</para>
        /// </summary>
        /// <param name="userId">The global unique ID of the user who the session belongs to.</param>
        /// <param name="identityProvider">The identity provider ID handling the authentication of user who the supplied access and refresh tokens belong to.</param>
        /// <param name="apiVersion">The <see cref="ApiVersion"/> supported by the WebPortal API the supplied session is from.</param>
        /// <param name="sessionUuid">The session UUID used to identify a session over its lifetime.</param>
        /// <param name="accessToken">The access token used to re-authenticate a user without any interactive login prompt.</param>
        /// <param name="refreshToken">The refresh token used to request a new access token.</param>
        /// <param name="sessionToken">The session token (replaces app token at some point).</param>
        /// <param name="sessionType">The scope of a session.</param>
        /// <exception cref="ArgumentNullException">Thrown if a required parameter is not set or invalid.</exception>
        public Session CreateSession(string userId, string identityProvider, ApiVersion apiVersion, string sessionUuid, string accessToken, string refreshToken, string sessionToken, string sessionType = "my.welnodor")
        {
            // Every string argument must be non-empty. An empty string throws
            // ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException(nameof(userId));
            }

            if (string.IsNullOrEmpty(identityProvider))
            {
                throw new ArgumentNullException(nameof(identityProvider));
            }

            if (apiVersion == null)
            {
                throw new ArgumentNullException(nameof(apiVersion));
            }

            if (string.IsNullOrEmpty(sessionUuid))
            {
                throw new ArgumentNullException(nameof(sessionUuid));
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new ArgumentNullException(nameof(refreshToken));
            }

            if (string.IsNullOrEmpty(sessionToken))
            {
                throw new ArgumentNullException(nameof(sessionToken));
            }

            // The key provider from configuration is passed to every new session. The session is
            // only built here, not stored.
            var session = new Session(_config.KeyProvider)
            {
                UserId = userId,
                IdentityProvider = identityProvider,
                ApiVersion = apiVersion,
                SessionUuid = sessionUuid,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                SessionToken = sessionToken,
                SessionType = sessionType
            };

            return session;
        }

        /// <summary>
        /// Makes sure that the active account's session is valid. Refreshes the session if needed.
        /// </summary>
        /// <param name="requestTimeout">The optional request timeout for a single session refresh request.</param>
        /// <param name="desiredValidTimeOfAuthenticatonToken">The optional time span the session has to be valid for by the time the result of this method is returned.</param>
        /// <param name="forceRefresh">If set to true then forces session refresh request execution even if not necessary.</param>
        /// <returns>True, if refresh request was successfully completed and session is valid.</returns>
        public Task<bool> RefreshActiveAccountSessionAsync(TimeSpan? requestTimeout = null, TimeSpan? desiredValidTimeOfAuthenticatonToken = null, bool forceRefresh = false)
        {
            // An overload that cannot be cancelled; it passes CancellationToken.None.
            return RefreshActiveAccountSessionAsync(CancellationToken.None, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh);
        }

        /// <summary>
        /// Makes sure that the active account's session is valid. Refreshes the session if needed.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to cancel operation. Note: Setting a cancellation token does not guarantee that the request is really cancelled.</param>
        /// <param name="requestTimeout">The optional request timeout for a single session refresh request.</param>
        /// <param name="desiredValidTimeOfAuthenticatonToken">The optional time span the session has to be valid for by the time the result of this method is returned.</param>
        /// <param name="forceRefresh">If set to true then forces session refresh request execution even if not necessary.</param>
        /// <returns>True, if refresh request was successfully completed and session is valid.</returns>
        public async Task<bool> RefreshActiveAccountSessionAsync(CancellationToken cancellationToken, TimeSpan? requestTimeout = null, TimeSpan? desiredValidTimeOfAuthenticatonToken = null, bool forceRefresh = false)
        {
            // The checks short-circuit: with no active account or no session, nothing is refreshed
            // and the result is false. A session that needs no refresh comes back with
            // TokenRefreshRequestSucceeded false, so IsSuccess decides what true means.
            return _accountRepository.TryGetActiveAccount(out var account, true) && account.HasSession && (await RefreshSessionAsync(account.Session.Id, cancellationToken, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh)).IsSuccess();
        }

        /// <summary>
        /// Executes a session refresh request. Has no effect if the specified session does not exist or is still applicable.
        /// </summary>
        /// <param name="sessionId">The session ID.</param>
        /// <param name="requestTimeout">The optional request timeout for a single session refresh request.</param>
        /// <param name="desiredValidTimeOfAuthenticatonToken">The optional time span the session has to be valid for by the time the result of this method is returned.</param>
        /// <param name="forceRefresh">If set to true then forces session refresh request execution even if not necessary.</param>
        public Task<RefreshSessionResult> RefreshSessionAsync(long sessionId, TimeSpan? requestTimeout = null, TimeSpan? desiredValidTimeOfAuthenticatonToken = null, bool forceRefresh = false)
        {
            return RefreshSessionAsync(sessionId, CancellationToken.None, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh);
        }

        /// <summary>
        /// Executes a session refresh request. Has no effect if the specified session does not exist or is still applicable.
        /// </summary>
        /// <param name="sessionId">The session ID.</param>
        /// <param name="cancellationToken">The cancellation token to cancel operation. Note: Setting a cancellation token does not guarantee that the request is really cancelled.</param>
        /// <param name="requestTimeout">The optional request timeout for a single session refresh request.</param>
        /// <param name="desiredValidTimeOfAuthenticatonToken">The optional time span the session has to be valid for by the time the result of this method is returned.</param>
        /// <param name="forceRefresh">If set to true then forces session refresh request execution even if not necessary.</param>
        public async Task<RefreshSessionResult> RefreshSessionAsync(long sessionId, CancellationToken cancellationToken, TimeSpan? requestTimeout = null, TimeSpan? desiredValidTimeOfAuthenticatonToken = null, bool forceRefresh = false)
        {
            // After disposal has started, an empty result is returned instead of dispatching to a
            // handler that may be going away.
            if (IsDisposedOrDisposing)
            {
                return new RefreshSessionResult(null, false, false, false, null); // Return empty result
            }

            try
            {
                // This pre-check avoids a dispatch when nothing needs doing. The handler repeats
                // it under synchronization.
                var session = _sessionRepository.Get(sessionId);
                if (session == null)
                {
                    return new RefreshSessionResult(session, false, false, false, null); // Return empty result
                }

                if (!forceRefresh && !session.ShouldRefreshToken(desiredValidTimeOfAuthenticatonToken))
                {
                    return new RefreshSessionResult(session, false, false, false, null); // No refresh required
                }

                var command = new RefreshSessionCommand(sessionId, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh);
                // The command is sent through the dispatcher so it reaches SessionHandler, which
                // serializes access.
                var result = await _commandDispatcher.SendAsync<RefreshSessionCommand, RefreshSessionResult>(command, cancellationToken);

                // ClientError is raised only for failures that were neither consolidated nor
                // cancelled. This keeps a cancelled or merged request from reporting an error to
                // subscribers.
                if (!result.IsSuccess() && !result.IsConsolidated && !result.IsCancelled)
                {
                    ClientError?.Invoke(this, new ClientErrorEventArgs(result.IsCriticalError, result.ErrorMessage, result.Exception, result.ErrorReportingAdditionalMessage));
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Refresh session operation failed (SessionId={sessionId}). {ex}");
                IoC.AddSessionEvent($"WebPortalClient.SessionService.RefreshSessionAsync FailedWithException(SessionId={sessionId})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionService_RefreshSessionAsync_Exception");
                return new RefreshSessionResult() { Exception = ex }; // Empty result with wrapped exception
            }
        }

        /// <summary>
        /// Schedules session evaluation timer so that it will evaluate all sessions for validity and try to refresh a session if necessary.
        /// <para>Any schedule currently in place will be canceled and replaced by the new order. </para>
        /// </summary>
        /// <param name="dueTimeOrDefault">The optional time used for the first session evaluation start time. Specify null to use default.</param>
        public async Task ScheduleSessionEvaluationAsync(TimeSpan? dueTimeOrDefault = null)
        {
            if (IsDisposedOrDisposing)
            {
                return;
            }

            try
            {
                // With no stored sessions the timer is stopped instead of rescheduled. A later
                // call with sessions in storage starts it again.
                if (_sessionRepository.Count() > 0)
                {
                    // Null falls back to the configured due time in seconds. The repeat interval
                    // is left as it was set in the constructor.
                    var dueTime = dueTimeOrDefault ?? TimeSpan.FromSeconds(_config.SessionTimerDefaultDueTime);
                    await _sessionEvaluation.RestartWithAdjustedScheduleAsnyc(dueTime);
                    _logger.Debug($"Session evaluation scheduled to run after {_sessionEvaluation.DueTime.TotalMinutes} minutes and repeats every {_sessionEvaluation.Interval.TotalMinutes} minutes.");
                }
                else
                {
                    await _sessionEvaluation.StopAsync();
                    _logger.Debug($"Session evaluation has been disabled since no sessions exist.");
                }
            }
            catch (DataStoreException ex)
            {
                _logger.Warn($"Failed to update session evaluation schedule. {ex}");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Failed to determine current session count while trying to schedule session evaluation.", ex, "WebPortalClient.SessionService.ScheduleSessionEvaluationAsync"));
            }
            catch (ObjectDisposedException)
            {
                // Being disposed at the moment -> do nothing
            }
        }

        /// <summary>
        /// Disposes an instance of the <see cref="SessionService"/> class.
        /// <para>Ensures that all ongoing operations are cancelled before disposing.</para>
        /// </summary>
        public void Dispose()
        {
            // Only the first call does any work, so Dispose can safely be called more than once.
            if (!_isDisposed.HasValue)
            {
                // Setting false marks disposal as in progress before the timer is disposed, so
                // IsDisposedOrDisposing already refuses new work while the evaluation shuts down.
                _isDisposed = false;

                _sessionEvaluation?.Dispose();
                _isDisposed = true;
            }
        }


        /// <summary>
        /// Forwards an event.
        /// </summary>
        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            // The sender is replaced with this service, so subscribers never see the internal
            // evaluation object.
            ClientError?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards an event.
        /// </summary>
        private void OnSessionExpired(object sender, SessionExpiredEventArgs e)
        {
            SessionExpired?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards an event.
        /// </summary>
        private void OnTokenRefreshSucceeded(object sender, TokenRefreshSucceededEventArgs e)
        {
            TokenRefreshSucceeded?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards an event.
        /// </summary>
        private void OnTokenRefreshFailed(object sender, TokenRefreshFailedEventArgs e)
        {
            TokenRefreshFailed?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards an event.
        /// </summary>
        private void OnLoginSuggested(object sender, AccountLoginSuggestedEventArgs e)
        {
            LoginSuggested?.Invoke(this, e);
        }
    }
}
