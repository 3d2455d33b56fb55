/*
 * Runs on a repeating background schedule and, on each pass, checks the stored sessions of
 * accounts and refreshes them through SessionService. The active account's session is evaluated
 * first, and passive accounts' sessions follow only when the configuration enables it. Each
 * session's outcome becomes events: already expired, refresh succeeded or failed, and a login
 * suggestion at most once a day when the refresh token is invalid and the last refresh is old
 * enough. Errors are caught per session and per pass and reported through ClientError, so one
 * failing session does not stop the others.
 */
using Welnodor.WebPortalClient.Models.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// SessionService constructs this task with itself as the refresher, subscribes to all of its
    /// events and re-raises them as its own.
    /// </summary>
    internal class SessionEvaluationTask : RepeatingBackgroundTask
    {
        #region Private fields

        private readonly ILogger _logger;
        private readonly IWebPortalConfig _config;
        private readonly AccountRepository _accountRepository;
        private readonly SessionRepository _sessionRepository;
        private readonly SessionService _sessionService;

        #endregion

        #region Constructors

        /// <summary>
        /// The repositories are taken from the provider once at construction; dueTime and interval
        /// go straight to the base scheduler.
        /// </summary>
        public SessionEvaluationTask(ILogger logger, IWebPortalConfig config, IRepositoryProvider provider, SessionService sessionService, TimeSpan dueTime, TimeSpan interval)
            : base(dueTime, interval)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));

            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;

            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        }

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

        #region Private methods

        /// <summary>
        /// Override invoked through the base class on each scheduled run; all work is delegated to
        /// DoWorkInternalAsync.
        /// </summary>
        protected override async Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            await DoWorkInternalAsync(interval, cancellationToken);
        }

        private async Task DoWorkInternalAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                _logger.Debug($"Evaluating sessions");

                // Loads all accounts once per pass; the active and passive selections below both
                // filter this same list.
                var accounts = _accountRepository.GetAll(true);

                var activeAccount = accounts.FirstOrDefault(i => i.IsActive);
                // Deferred LINQ query, enumerated only when passive refresh is enabled.
                var passiveAccounts = accounts.Where(i => !i.IsActive);

                if(activeAccount != null && activeAccount.HasSession)
                {
                    await EvaluateSessionAsync(activeAccount, activeAccount.Session, cancellationToken);
                }

                // Passive accounts are evaluated one after another, each awaited before the next,
                // so a slow refresh delays the rest of the pass.
                if(_config.SessionTimerRefreshesPassiveAccounts)
                {
                    foreach(var account in passiveAccounts)
                    {
                        if (account.HasSession)
                        {
                            await EvaluateSessionAsync(account, account.Session, cancellationToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside per-session evaluation, such as loading
                // accounts, since EvaluateSessionAsync catches its own exceptions.
                _logger.Warn($"Error occurred in session evaluation handler. {ex}");

                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionEvaluation_DoWorkAsync_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false,
                    "Evaluating sessions failed.", 
                    ex, 
                    "WebPortalClient.SessionEvaluation.DoWorkAsync",
                    "",
                    false,
                    false));
            }
        }

        /// <summary>
        /// Decides one session's outcome in a fixed order: cancelled pass, locally expired session,
        /// cancelled refresh, termination, server-side expiry, then refresh success or failure
        /// events and an optional login suggestion. Each early return ends evaluation of this
        /// session only.
        /// </summary>
        private async Task EvaluateSessionAsync(Account account, Session session, CancellationToken cancellationToken)
        {
            // Checked per session, so a cancelled pass stops before starting another refresh.
            if(cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var userIdHash = account.UserIdHash;

                // A session that has already expired locally is not refreshed. SessionExpired is
                // raised directly, and SessionService turns it into its own expiry notification by
                // looking up the account.
                if(session.IsSessionExpired())
                {
                    _logger.Warn($"Skipping refresh session because session is already expired (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluationTask.EvaluateSessionAsync SkippedRefreshBecauseSessionAlreadyExpired(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                    SessionExpired?.Invoke(this, new SessionExpiredEventArgs(session.AccountId, session.Id));
                    return;
                }

                // SessionService decides whether a server call is needed at all, so this result
                // may report that no refresh was required.
                var refreshResult = await _sessionService.RefreshSessionAsync(session.Id, cancellationToken);
                if(refreshResult.IsCancelled)
                {
                    return;
                }

                // SessionService has already started logout for a requested termination, so only
                // logging happens here and no login suggestion follows.
                if(refreshResult.SessionTerminationRequested || refreshResult.SessionTerminationInProgress)
                {
                    _logger.Warn($"Session termination detected during evaluation (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, IsTerminationAlreadyInProgress={refreshResult.SessionTerminationInProgress}, TerminationMessage={refreshResult.SessionTerminationMessage ?? ""})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluationTask.EvaluateSessionAsync SessionTerminationDetected(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}, IsTerminationAlreadyInProgress={refreshResult.SessionTerminationInProgress}, TerminationMessage={refreshResult.SessionTerminationMessage ?? ""})");
                    return;
                }

                // SessionService raises the expiry event itself for this outcome, so the task only
                // logs it.
                if(refreshResult.SessionExpired)
                {
                    _logger.Warn($"Expired session detected during evaluation (AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluationTask.EvaluateSessionAsync ExpiredSessionDetected(AccountId={session.AccountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                    return;
                }

                // Token events fire only when a refresh was actually needed; while the token is
                // still valid neither event is raised.
                if (refreshResult.RefreshRequired && refreshResult.IsSuccess())
                    TokenRefreshSucceeded?.Invoke(this, new TokenRefreshSucceededEventArgs(session.AccountId, session.Id));
                else if (refreshResult.RefreshRequired && !refreshResult.IsSuccess())
                    TokenRefreshFailed?.Invoke(this, new TokenRefreshFailedEventArgs(session.AccountId, session.Id, refreshResult.TokenRefreshRequestSucceeded, refreshResult.TokenValidationSucceeded));

                // Runs for every session that gets this far, whatever the refresh outcome. The
                // called method applies its own filters, including that the account is active, so
                // passive sessions never produce a suggestion.
                if (_config.SuggestLoginAfterRefreshFails)
                    SuggestLoginForSessionWithInvalidRefreshToken(session.AccountId);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during session evaluation (AccountId={session.AccountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluationFailed(AccountId={session.AccountId}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionEvaluation_EvaluateSession_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, 
                    "Evaluate session failed.", 
                    ex, 
                    "WebPortalClient.SessionEvaluation.EvaluateSessionAsync",
                    session.UserId,
                    false,
                    false));
            }
        }

        /// <summary>
        /// Raises LoginSuggested for the active account at most once per UTC calendar day. The
        /// session's refresh token must be marked invalid, and the last refresh (or, failing that,
        /// the last login) must be more than SuggestLoginAfterNumberOfDays days old. For example,
        /// with 5 days and a last refresh at 10:00 on the 1st, suggestions start after 10:00 on the
        /// 6th. The suggestion time is then stored on the session, so later passes that day return
        /// early.
        /// </summary>
        private void SuggestLoginForSessionWithInvalidRefreshToken(long accountId)
        {
            // Declared outside the try so both catch blocks can report the user once it is known;
            // before that, they report an empty string.
            var userId = "";
            try
            {
                var account = _accountRepository.Get(accountId, true);
                if (account is null || !account.HasSession || !account.IsActive)
                    return;

                userId = account.UserId;
                var userIdHash = account.UserIdHash;
                var session = account.Session;

                // An unknown token state counts as valid, so no suggestion is made.
                if (session.IsRefreshTokenInvalid.GetValueOrDefault(false) is false)
                    return;

                // MinValue stands for never suggested, so the day check below passes.
                var lastSuggested = session.LastLoginSuggestion ?? DateTimeOffset.MinValue;
                // With no refresh and no login recorded, MinValue makes the age check pass
                // immediately.
                var lastRefresh = session.LastRefresh ?? account.LastLogin ?? DateTimeOffset.MinValue;

                if (DateTimeOffset.UtcNow <= lastRefresh.AddDays(_config.SuggestLoginAfterNumberOfDays))
                    return;

                // Compares calendar dates, not elapsed time: a suggestion at 23:00 UTC yesterday
                // still allows another at 00:30 UTC today.
                if (DateTimeOffset.UtcNow.Date <= lastSuggested.Date)
                    return;

                // This inner handler reports failures here, mainly saving the session, as
                // critical. The earlier lookups fall to the outer handler and are reported as
                // non-critical.
                try
                {
                    _logger.Warn($"The session is expiring soon and the automatic session refresh failed. User login is suggested (AccountId={accountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");
                    
                    // The event fires before the timestamp is saved. If saving fails, the
                    // suggestion has been shown but not recorded, so the next pass may suggest
                    // again.
                    LoginSuggested?.Invoke(this, new AccountLoginSuggestedEventArgs(account.Id, account.UserId, account.IdentityProvider, session.SessionUuid, account.HasRealIdentity, session.GetSessionTokenExpirationTime().UtcDateTime));

                    session.LastLoginSuggestion = DateTimeOffset.UtcNow;
                    _sessionRepository.AddOrUpdate(session);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Login suggestion failed because of database error (AccountId={accountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid}). {ex}");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluation.LoginSuggestionFailedWithDBError(AccountId={accountId}, UserId={userIdHash}, SessionId={session.Id}, SessionUUID={session.SessionUuid})");

                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionEvaluation_LoginSuggestion_DBException");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Login suggestion failed because of database error.",
                        ex, 
                        "WebPortalClient.SessionEvaluation.SuggestLoginForSessionWithInvalidRefreshToken.DBException",
                        userId,
                        false,
                        false));
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"Login suggestion failed (AccountId={accountId}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionEvaluation.LoginSuggestionFailed(AccountId={accountId})");

                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorSessionEvaluation_LoginSuggestion_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Login suggestion failed.", 
                    ex, 
                    "WebPortalClient.SessionEvaluation.SuggestLoginForSessionWithInvalidRefreshToken",
                    userId,
                    false,
                    false));
            }
        }

        #endregion
    }
}
