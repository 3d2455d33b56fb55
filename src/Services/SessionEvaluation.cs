/*
 * Runs repeatedly on the base background task's schedule to keep stored sessions usable. Each run
 * loads all accounts, evaluates the active account's session, and evaluates passive accounts'
 * sessions too when config enables that. For each session it reports expiry, or refreshes through
 * the session service and raises success or failure events only when a refresh was actually
 * required. It may then raise a once-per-UTC-day login suggestion for the active account. Errors
 * are logged, counted and raised through ClientError instead of escaping the run.
 */
using DentalConfig;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Evaluate the sessions to keep the access token refreshed and the user logged in.
    /// </summary>
    internal class SessionEvaluation : RepeatingBackgroundTask
    {
        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly AccountRepository _accountRepository;
        /// <summary>
        /// Used only to save the login-suggestion timestamp back onto the session.
        /// </summary>
        private readonly SessionRepository _sessionRepository;
        private readonly SessionService _sessionService;

        /// <summary>
        /// Handle session evaluation operation errors.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Raised when the session evaluation suggests the user to login again. The user is suggested to login when the refresh tokens are expired. By default, the user is 
        /// suggested to login once a day at a time.
        /// </summary>
        public event EventHandler<AccountLoginSuggestedEventArgs> LoginSuggested;

        /// <summary>
        /// Raised when a session for an account has expired.
        /// </summary>
        public event EventHandler<SessionExpiredEventArgs> SessionExpired;

        /// <summary>
        /// Raised only when the session service reports that a refresh was required and it
        /// succeeded.
        /// </summary>
        public event EventHandler<TokenRefreshSucceededEventArgs> TokenRefreshSucceeded;

        /// <summary>
        /// Raised only when a required refresh did not succeed. It carries whether the refresh
        /// request itself and the token validation each succeeded.
        /// </summary>
        public event EventHandler<TokenRefreshFailedEventArgs> TokenRefreshFailed;

        /// <summary>
        /// dueTime and interval go straight to the base class, which controls when the first run
        /// happens and how often runs repeat.
        /// </summary>
        public SessionEvaluation(ILogger logger, IWebPortalConfig config, IRepositoryProvider provider, SessionService sessionService, TimeSpan dueTime, TimeSpan interval)
            : base(dueTime, interval)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        }

        /// <summary>
        /// The outer try catches failures that happen while loading accounts. Each session
        /// evaluation catches its own errors, so one failing session does not stop the rest.
        /// </summary>
        protected override async Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                _logger.Debug("Evaluating sessions");

                var accounts = _accountRepository.GetAll(true);
                // Only the first active account is treated as active; any other account with
                // IsActive set is in neither list.
                var activeAccount = accounts.FirstOrDefault(i => i.IsActive);
                var passiveAccounts = accounts.Where(i => !i.IsActive);

                if (activeAccount != null && activeAccount.HasSession)
                    await EvaluateSessionAsync(activeAccount.Session, cancellationToken);

                // Passive accounts are evaluated after the active one and one at a time, so a slow
                // refresh delays the rest.
                if (_config.SessionTimerRefreshesPassiveAccounts)
                {
                    foreach (var account in passiveAccounts)
                    {
                        if (account.HasSession)
                            await EvaluateSessionAsync(account.Session, cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Error occurred in session evaluation handler. {e}");
                WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorSessionEvaluation_DoWorkAsync_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Evaluating sessions failed.", e, $"WebPortalClient.SessionEvaluation.DoWorkAsync"));
            }
        }

        private async Task EvaluateSessionAsync(Session session, CancellationToken cancellationToken)
        {
            // Checked once per session, so cancellation stops the remaining sessions between
            // refreshes rather than interrupting one.
            if (cancellationToken.IsCancellationRequested)
                return;
            try
            {
                // An expired session is only reported. No refresh is tried, and no login
                // suggestion is checked for it.
                if (session.IsSessionExpired())
                {
                    SessionExpired?.Invoke(this, new SessionExpiredEventArgs(session.AccountId, session.Id));
                    return;
                }

                // Uses the service's default desired valid time and no forced refresh, so the
                // service may decide no refresh is needed.
                var result = await _sessionService.RefreshSessionAsync(session.Id, cancellationToken);
                if (!result.IsCancelled)
                {
                    // When no refresh was required, neither event is raised, whatever the success
                    // state.
                    if (result.RefreshRequired && result.IsSuccess())
                    {
                        this.TokenRefreshSucceeded?.Invoke(this, new TokenRefreshSucceededEventArgs(session.AccountId, session.Id));
                    }
                    else if (result.RefreshRequired && !result.IsSuccess())
                    {
                        this.TokenRefreshFailed?.Invoke(this, new TokenRefreshFailedEventArgs(session.AccountId, session.Id, result.TokenRefreshRequestSucceeded, result.TokenValidationSucceeded));
                    }

                    // Checked after every non-cancelled refresh attempt, even a successful one or
                    // one that was not needed; the method's own conditions decide whether to
                    // suggest.
                    if (_config.SuggestLoginAfterRefreshFails) 
                        SuggestLoginForSessionWithInvalidRefreshToken(session.AccountId);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error occurred during session evaluation (AccountId={session.AccountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluationFailed(AccountId={session.AccountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorSessionEvaluation_EvaluateSession_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Evaluate session failed.", e, $"WebPortalClient.SessionEvaluation.EvaluateSessionAsync"));
            }
        }

        /// <summary>
        /// Reloads the account by id instead of using the evaluated session, so it acts on the
        /// current stored state.
        /// </summary>
        private void SuggestLoginForSessionWithInvalidRefreshToken(long accountId)
        {
            try
            {
                var account = _accountRepository.Get(accountId, true);
                // Suggestions go only to the active account with a session, so passive accounts
                // never trigger one.
                if (account == null || !account.HasSession || !account.IsActive)
                    return;

                var session = account.Session;
                // All three must hold. The refresh token must be marked invalid (null does not
                // count). Now must be later than the baseline plus the configured days, where the
                // baseline is LastRefresh, else the account's LastLogin, else MinValue. And
                // today's UTC date must be later than the last suggestion's date. Example: with 3
                // days and a last refresh 4 days ago, it fires; a second run the same UTC day sees
                // equal dates and skips.
                if (session.IsRefreshTokenInvalid == true && DateTimeOffset.UtcNow > (session.LastRefresh ?? account.LastLogin ?? DateTimeOffset.MinValue).AddDays(_config.SuggestLoginAfterNumberOfDays) && DateTimeOffset.UtcNow.Date > (session.LastLoginSuggestion ?? DateTimeOffset.MinValue).Date)
                {
                    try
                    {
                        _logger.Warn($"The session is expiring soon and the automatic session refresh failed. User login is suggested (AccountId={accountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                        // The event is raised before the timestamp is saved, so a handler
                        // exception also skips the save and is reported under the database-error
                        // message.
                        LoginSuggested?.Invoke(this, new AccountLoginSuggestedEventArgs(account.Id, account.UserId, account.IdentityProvider, session.SessionUuid, account.HasRealIdentity, session.GetSessionTokenExpirationTime().UtcDateTime));

                        // Saving this timestamp is what limits suggestions to one per UTC day
                        // across runs.
                        session.LastLoginSuggestion = DateTimeOffset.UtcNow;
                        _sessionRepository.AddOrUpdate(session);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Login suggestion failed because of database error (AccountId={accountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {e}");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.LoginSuggestionFailedWithDBError(AccountId={accountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                        WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorSessionEvaluation_LoginSuggestion_DBException");
                        ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Login suggestion failed because of database error.", e, $"WebPortalClient.SessionEvaluation.SuggestLoginForSessionWithInvalidRefreshToken.DBException"));
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from loading the account or evaluating the conditions, reported
                // separately from the save failure above.
                _logger.Warn($"Login suggestion failed (AccountId={accountId}). {e}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LoginSuggestionFailed(AccountId={accountId})");
                WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorSessionEvaluation_LoginSuggestion_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Login suggestion failed.", e, $"WebPortalClient.SessionEvaluation.SuggestLoginForSessionWithInvalidRefreshToken"));
            }
        }
    }
}
