/*
 * Refreshes sessions of stored accounts by dispatching a RefreshSessionCommand and reacts to the
 * outcome: a requested termination logs the account out, a server-side expiry raises
 * SessionExpired, and other failures can raise ClientError. It owns a SessionEvaluationTask built
 * in the constructor with this service as its refresher. It reschedules or stops that task
 * according to whether any sessions exist, and re-raises the task's events with itself as sender.
 * A three-state dispose flag turns refresh and scheduling into no-ops once disposal has begun.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;

namespace Welnodor.WebPortalClient.Services
{
    internal class SessionService : IDisposable
    {
        #region Private fields

        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly AccountRepository _accountRepository;
        private readonly SessionRepository _sessionRepository;
        private readonly CommandDispatcher _commandDispatcher;
        private readonly AccountService _accountService;
        /// <summary>
        /// Created in the constructor with a reference back to this service, so the task's periodic
        /// runs call RefreshSessionAsync here.
        /// </summary>
        private readonly SessionEvaluationTask _sessionEvaluation;

        /// <summary>
        /// null means live, false means disposal has started, and true means finished; any value
        /// makes IsDisposedOrDisposing true.
        /// </summary>
        private bool? _isDisposed;

        #endregion

        #region Constructors

        public SessionService(ILogger logger, 
            IWebPortalConfig config,
            IRepositoryProvider provider,
            CommandDispatcher commandDispatcher,
            AccountService accountService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));

            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;

            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));

            // Both the first delay and the repeat interval are read from
            // SessionTimerDefaultDueTime in seconds. A value of 300 gives a first run after five
            // minutes and then one every five minutes.
            var dueTime = TimeSpan.FromSeconds(config.SessionTimerDefaultDueTime);
            var interval = TimeSpan.FromSeconds(config.SessionTimerDefaultDueTime);

            // Subscriptions are made before the constructor returns, so events raised by the task
            // always pass through this service's handlers.
            _sessionEvaluation = new SessionEvaluationTask(logger, config, provider, this, dueTime, interval);
            _sessionEvaluation.ClientError += OnClientError;
            _sessionEvaluation.LoginSuggested += OnLoginSuggested;
            _sessionEvaluation.SessionExpired += OnSessionExpired;
            _sessionEvaluation.TokenRefreshFailed += OnTokenRefreshFailed;
            _sessionEvaluation.TokenRefreshSucceeded += OnTokenRefreshSucceeded;
        }

        #endregion

        #region Properties

        /// <summary>
        /// True from the first line of Dispose on, so callers arriving while the task is being
        /// disposed are already turned away.
        /// </summary>
        public bool IsDisposedOrDisposing => _isDisposed.HasValue;

        public bool IsSessionEvaluationRunningOrScheduledToRun => _sessionEvaluation.IsRunningOrScheduledToRun;

        #endregion

        #region Events

        /// <summary>
        /// Client error occurred
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Login suggestion occurred
        /// </summary>
        public event EventHandler<AccountLoginSuggestedEventArgs> LoginSuggested;

        /// <summary>
        /// Session expired event.
        /// </summary>
        public event EventHandler<SessionExpiredEventArgs> SessionExpired;

        /// <summary>
        /// Token refresh succeeded event.
        /// </summary>
        public event EventHandler<TokenRefreshSucceededEventArgs> TokenRefreshSucceeded;

        /// <summary>
        /// Token refresh failed event.
        /// </summary>
        public event EventHandler<TokenRefreshFailedEventArgs> TokenRefreshFailed;

        #endregion

        #region Public methods

        /// <summary>
        /// Convenience overload without cancellation; forwards to the token-taking overload with
        /// CancellationToken.None.
        /// </summary>
        public Task<bool> RefreshActiveAccountSessionAsync(
            TimeSpan? requestTimeout = default,
            TimeSpan? desiredValidTimeOfAuthenticatonToken = default,
            bool forceRefresh = false,
            bool canRaiseClientError = true)
        {
            return RefreshActiveAccountSessionAsync(CancellationToken.None, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh, canRaiseClientError);
        }

        public async Task<bool> RefreshActiveAccountSessionAsync(
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default,
            TimeSpan? desiredValidTimeOfAuthenticatonToken = default,
            bool forceRefresh = false,
            bool canRaiseClientError = true)
        {
            // Returns false without any server call when there is no active account or it has no
            // session.
            if (!_accountRepository.TryGetActiveAccount(out var account, true) || !account.HasSession)
                return false;

            var result = await RefreshSessionAsync(account.Session.Id, cancellationToken, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh, canRaiseClientError);
            // Collapses the detailed outcome to IsSuccess; termination, expiry and ClientError
            // handling have already happened inside RefreshSessionAsync.
            return result.IsSuccess();
        }

        /// <summary>
        /// Overload without cancellation; passes CancellationToken.None.
        /// </summary>
        public Task<RefreshSessionResult> RefreshSessionAsync(
            long sessionId,
            TimeSpan? requestTimeout = default,
            TimeSpan? desiredValidTimeOfAuthenticatonToken = default,
            bool forceRefresh = false,
            bool canRaiseClientError = true)
        {
            return RefreshSessionAsync(sessionId, CancellationToken.None, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh, canRaiseClientError);
        }

        /// <summary>
        /// Core refresh path used by the overloads and by SessionEvaluationTask. Missing sessions,
        /// skipped refreshes and exceptions inside the body all come back as RefreshSessionResult
        /// values. Side effects such as logout, expiry notification and ClientError are applied
        /// here before returning.
        /// </summary>
        public async Task<RefreshSessionResult> RefreshSessionAsync(
            long sessionId,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default,
            TimeSpan? desiredValidTimeOfAuthenticatonToken = default,
            bool forceRefresh = false,
            bool canRaiseClientError = true)
        {
            // Once disposal starts, returns a result with no session instead of touching the
            // repository or dispatcher.
            if (IsDisposedOrDisposing)
                return new RefreshSessionResult(null, false, false, false);
            try{
                var session = _sessionRepository.Get(sessionId);
                if(session == null)
                {
                    return new RefreshSessionResult(session, false, false, false);
                }

                // The server is contacted only in three cases: the refresh is forced,
                // ShouldRefreshToken says the token needs renewing for the desired validity time,
                // or the session is flagged as terminating. A null terminating flag counts as not
                // terminating.
                if(!forceRefresh && !session.ShouldRefreshToken(desiredValidTimeOfAuthenticatonToken) && !session.IsSessionTerminating.GetValueOrDefault(false))
                {
                    return new RefreshSessionResult(session, false, false, false);
                }

                var command = new RefreshSessionCommand(sessionId, requestTimeout, desiredValidTimeOfAuthenticatonToken, forceRefresh);
                var result = await _commandDispatcher.SendAsync<RefreshSessionCommand, RefreshSessionResult>(command, cancellationToken);

                // The following checks apply only to failed results that are neither consolidated
                // nor cancelled. They are tried in order, so a requested termination wins over
                // termination in progress, which wins over expiry, which wins over ClientError.
                if (!result.IsSuccess() && !result.IsConsolidated && !result.IsCancelled && result.SessionTerminationRequested)
                {
                    // Logs the account out locally; TerminateSessionAsync catches its own errors,
                    // so the result is still returned.
                    await TerminateSessionAsync(session.Id, result.SessionTerminationMessage);
                    return result;
                }

                // A termination already in progress needs no further action here.
                if (!result.IsSuccess() && !result.IsConsolidated && !result.IsCancelled && result.SessionTerminationInProgress)
                {
                    return result;
                }

                if (!result.IsSuccess() && !result.IsConsolidated && !result.IsCancelled && result.SessionExpired)
                {
                    // RaiseSessionExpired looks up the session and account again and raises
                    // SessionExpired only when both exist.
                    RaiseSessionExpired(sessionId);
                    return result;
                }

                // Remaining failures raise ClientError only when the caller allows it; the
                // critical flag comes from the result.
                if (!result.IsSuccess() && !result.IsConsolidated && !result.IsCancelled && canRaiseClientError)
                    ClientError?.Invoke(this, new ClientErrorEventArgs(result.IsCriticalError, result.ErrorMessage, result.Exception, result.ErrorReportingAdditionalMessage, session.UserId, false, false));

                return result;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Refresh session operation failed (SessionId={sessionId}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.RefreshSessionAsync FailedWithException(SessionId={sessionId})");

                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionService_RefreshSessionAsync_Exception");
                // The exception is logged and returned in the result; no ClientError is raised for
                // it here.
                return new RefreshSessionResult{Exception = ex};
            }
        }

        /// <summary>
        /// Restarts the evaluation task when at least one session is stored and stops it when none
        /// are, so the timer does not run with nothing to check.
        /// </summary>
        public async Task ScheduleSessionEvaluationAsync(TimeSpan? dueTimeOrDefault = default)
        {
            if(IsDisposedOrDisposing)
            {
                return;
            }

            try{
                var sessionCount = _sessionRepository.Count();
                if(sessionCount > 0){
                    // Without an explicit due time, the configured default in seconds is used; the
                    // repeat interval stays as the task already has it.
                    var dueTime = dueTimeOrDefault ?? TimeSpan.FromSeconds(_config.SessionTimerDefaultDueTime);
                    await _sessionEvaluation.RestartWithAdjustedScheduleAsnyc(dueTime);
                    _logger.Debug($"Session evaluation scheduled to run after {_sessionEvaluation.DueTime.TotalMinutes} minutes and repeats every {_sessionEvaluation.Interval.TotalMinutes} minutes.");
                }
                else{
                    await _sessionEvaluation.StopAsync();
                    _logger.Debug("Session evaluation has been disabled since no sessions exist.");
                }
            }
            catch (DataStoreException ex)
            {
                _logger.Warn($"Failed to update session evaluation schedule. {ex}");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Failed to determine current session count while trying to schedule session evaluation.", 
                    ex, 
                    "WebPortalClient.SessionService.ScheduleSessionEvaluationAsync",
                    "",
                    false,
                    false));
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Looks up the session and its account to build log and event data, and raises
        /// SessionExpired only when both exist. A missing session or account records a session
        /// event and returns. The identifiers are declared before the try so the catch can report
        /// whatever was found before the failure, which is raised as a critical ClientError.
        /// </summary>
        public void RaiseSessionExpired(long sessionId)
        {
            long accountId = 0;
            string userId = "";
            string userIdHash = "";
            string sessionUuid = "";

            try
            {
                var session = _sessionRepository.Get(sessionId);
                if(session == null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.RaiseSessionExpired SessionNotFound(SessionId={sessionId})");
                    return;
                }

                accountId = session.AccountId;

                var account = _accountRepository.Get(session.AccountId, true);
                if(account == null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.RaiseSessionExpired AccountNotFound(AccountId={accountId})");
                    return;
                }

                userId = account.UserId ?? "";
                userIdHash = account.UserIdHash;
                sessionUuid = session.SessionUuid ?? "";

                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.RaiseSessionExpired(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid})");
                SessionExpired?.Invoke(this, new SessionExpiredEventArgs(accountId, sessionId));
            }
            catch (Exception ex)
            {
                _logger.Warn($"Raise session expired operation failed (AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.RaiseSessionExpired FailedWithException(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid})");

                ClientError?.Invoke(this, new ClientErrorEventArgs(true, 
                    "Failed to raise session expired event.",
                    ex, 
                    $"WebPortalClient.SessionService.RaiseSessionExpired(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid})",
                    userId,
                    false,
                    false));
            }
        }

        /// <summary>
        /// Logs the session's account out locally when it is still logged in, without sending a
        /// logout request to the server, and passes the server's termination message through. A
        /// missing session or account, or an account already logged out, records a session event
        /// and stops. Exceptions are reported as a critical ClientError instead of being thrown.
        /// </summary>
        public async Task TerminateSessionAsync(long sessionId, string terminationMessage)
        {
            long accountId = 0;
            string userId = "";
            string userIdHash = "";
            string sessionUuid = "";
            // Copy used only for logging; the logout call below receives the original message.
            var message = terminationMessage ?? "";

            try
            {
                var session = _sessionRepository.Get(sessionId);
                if(session == null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.TerminateSessionAsync SessionNotFound(SessionId={sessionId})");
                    return;
                }

                accountId = session.AccountId;

                var account = _accountRepository.Get(session.AccountId, true);
                if(account == null)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.TerminateSessionAsync AccountNotFound(AccountId={accountId})");
                    return;
                }

                userId = account.UserId ?? "";
                userIdHash = account.UserIdHash;
                sessionUuid = session.SessionUuid ?? "";
                if (!account.IsLoggedIn())
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.TerminateSessionAsync AccountAlreadyLoggedOut(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid})");
                    return;
                }

                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.TerminateSessionAsync(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid}, TerminationMessage={message})");
                await _accountService.LogoutAccountAsync(account.Id, LogoutTrigger.SessionTerminated, sendLogoutRequest: false, serverMessage: terminationMessage);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Terminate session operation failed (AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid}, TerminationMessage={message}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionService.TerminateSessionAsync FailedWithException(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid}, TerminationMessage={message})");

                ClientError?.Invoke(this, new ClientErrorEventArgs(true, 
                    "Failed to terminate session.", 
                    ex,
                    $"WebPortalClient.SessionService.TerminateSessionAsync(AccountId={accountId}, UserId={userIdHash}, SessionId={sessionId}, SessionUUID={sessionUuid}, TerminationMessage={message})",
                    userId, 
                    false,
                    false));
            }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// The flag goes from null to false before the task is disposed and to true afterwards. A
        /// second call therefore does nothing, and refresh or scheduling requests made in between
        /// are ignored.
        /// </summary>
        public void Dispose()
        {
            if(!_isDisposed.HasValue)
            {
                _isDisposed = false;
                _sessionEvaluation?.Dispose();
                _isDisposed = true;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// These forwarding handlers re-raise the task's events with this service as sender.
        /// </summary>
        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            ClientError?.Invoke(this, e);
        }

        /// <summary>
        /// Unlike the other handlers, expiry is not forwarded as is: RaiseSessionExpired reloads
        /// the session and account and raises a new event only when both still exist.
        /// </summary>
        private void OnSessionExpired(object sender, SessionExpiredEventArgs e)
        {
            RaiseSessionExpired(e.SessionId);
        }

        private void OnTokenRefreshSucceeded(object sender, TokenRefreshSucceededEventArgs e)
        {
            TokenRefreshSucceeded?.Invoke(this, e);
        }

        private void OnTokenRefreshFailed(object sender, TokenRefreshFailedEventArgs e)
        {
            TokenRefreshFailed?.Invoke(this, e);
        }

        private void OnLoginSuggested(object sender, AccountLoginSuggestedEventArgs e)
        {
            LoginSuggested?.Invoke(this, e);
        }

        #endregion
    }
}
