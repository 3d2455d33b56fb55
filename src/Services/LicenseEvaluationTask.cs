/*
 * Periodically checks the stored software license keys of the active, logged-in account and
 * removes them, refreshes them or leaves them as they are, based on their tokens. Each run first
 * skips all work when the last measured clock skew exceeds the allowed maximum. It then evaluates
 * the active license key with token refresh allowed, and every other key of the account with
 * refresh disabled. A refresh is sent through the command dispatcher, and each failure kind leads
 * to a clock-skew update, key removal, session termination, a session-expiry notice or a
 * ClientError event. Cancellation is passed up to the outermost handler, which only logs it; other
 * exceptions are caught at each level, logged, counted and reported through ClientError.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Time;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// A repeating background task whose scheduling comes from the base class; each run calls
    /// DoWorkAsync with the configured interval, which also sets the refresh grace period.
    /// </summary>
    internal class LicenseEvaluationTask : RepeatingBackgroundTask
    {
        /// <summary>
        /// Passed unchanged into LicenseTokenUpdated events so handlers can tell which client the
        /// refreshed token belongs to.
        /// </summary>
        private readonly long _clientId;
        private readonly ILogger _logger;
        private readonly LicenseService _licenseService;
        private readonly SessionService _sessionService;
        /// <summary>
        /// Used only in the constructor, to fetch the account and license key repositories once.
        /// </summary>
        private readonly IRepositoryProvider _provider;
        /// <summary>
        /// Shared clock state: supplies the last measured skew, its allowed maximum and the
        /// server-corrected UTC time, and receives new skew measurements from failed refreshes.
        /// </summary>
        private readonly ISystemTimeEvaluationService _systemTimeEvaluationService;
        private readonly CommandDispatcher _commandDispatcher;
        private readonly LicenseKeyRepository _licenseKeyRepository;
        private readonly AccountRepository _accountRepository;
        
        /// <summary>
        /// Every dependency except clientId is null-checked, so a missing service fails at
        /// construction and not later on a background run.
        /// </summary>
        public LicenseEvaluationTask(
            long clientId,
            ILogger logger,
            LicenseService licenseService,
            SessionService sessionService,
            IRepositoryProvider provider,
            ISystemTimeEvaluationService systemTimeEvaluationService,
            CommandDispatcher commandDispatcher,
            TimeSpan dueTime,
            TimeSpan interval) : base(dueTime, interval)
        {
            _clientId = clientId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _systemTimeEvaluationService = systemTimeEvaluationService ?? throw new ArgumentNullException(nameof(systemTimeEvaluationService));
            _commandDispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            // The repositories are read once here, so later changes to the provider's properties
            // do not affect this task.
            _accountRepository = _provider.AccountRepository;
            _licenseKeyRepository = _provider.LicenseKeyRepository;
        }

        /// <summary>
        /// Raised for unexpected exceptions and for refresh failures that do not require a user
        /// login; every call passes false for the flags and an error-reporting tag.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;
        /// <summary>
        /// Raised only after a successful refresh that actually replaced the token, carrying the
        /// new key and its JWT.
        /// </summary>
        public event EventHandler<SoftwareLicenseTokenUpdatedEventArgs> LicenseTokenUpdated;
        
        protected override async Task DoWorkAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            // Everything runs in the internal method, whose handlers keep exceptions from leaving
            // the run.
            await DoWorkInternalAsync(interval, cancellationToken);
        }

        private async Task DoWorkInternalAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                // Null when no skew has been measured yet; in that case the guard is skipped and
                // evaluation proceeds.
                var clockSkew = _systemTimeEvaluationService.SystemTimeLastMeasuredClockSkew;
                // Formats the skew in seconds with two decimals and an invariant dot, for example
                // 90.456 seconds becomes "90.46s"; an unknown skew becomes "?".
                var clockSkewForLogging = clockSkew.HasValue ? (Math.Round(clockSkew.Value.TotalSeconds, 2).ToString(CultureInfo.InvariantCulture) + "s") : "?";
                if (clockSkew.HasValue)
                {
                    // The absolute value makes clocks that run ahead or behind count alike: with a
                    // 5-minute maximum, a skew of -7 minutes (Abs 7 > 5) skips the whole run,
                    // while 1.5 minutes continues.
                    if (Math.Abs(clockSkew.Value.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                    {
                        ErrorReporting.AddSessionEvent("WebPortalClient.LicenseEvaluation.DoWorkAsync SkippedBecauseInvalidSystemTimeDetected(ClockSkew=" + clockSkewForLogging + ")");
                        return;
                    }
                }

                _logger.Debug("Evaluating software licenses");
                
                // With no active account there is nothing to evaluate, and the run ends quietly.
                var account = _accountRepository.GetActiveAccount(true);
                if (account == null)
                {
                    return;
                }
                
                await EvaluateAccountLicensesAsync(account, interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown anywhere below, including rethrows from the nested methods,
                // ends up here and is logged at debug level, not reported as an error.
                _logger.Debug("License evaluation task cancelled");
            }
            catch (Exception ex)
            {
                // Any other failure is logged, counted in usage statistics and raised through
                // ClientError with an empty user id, since the account may not be known here.
                _logger.Warn($"Error occurred in license evaluation handler. {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorLicenseEvaluation_DoWorkAsync_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(
                    false, 
                    "Evaluating licenses failed.", 
                    ex,
                    "WebPortalClient.LicenseEvaluation.DoWorkAsync",
                    "",
                    false,
                    false));
            }
        }

        /// <summary>
        /// Evaluates the active key first, with refresh allowed, and then every other key of the
        /// account that has a token, with refresh disabled.
        /// </summary>
        private async Task EvaluateAccountLicensesAsync(Account account, TimeSpan interval, CancellationToken cancellationToken)
        {
            try
            {
                // Accounts that are not logged in are skipped entirely, so no key is removed or
                // refreshed for them.
                if (account.IsLoggedIn() == false)
                {
                    return;
                }
                
                // The active key is evaluated only when it has a token; a key without one is left
                // untouched.
                var licenseKey = _licenseService.GetActiveLicenseKey(account.Id);
                if (licenseKey != null && licenseKey.HasToken)
                {
                    await EvaluateLicenseKeyAsync(account, licenseKey, true, interval, cancellationToken);
                }
                
                // The full list still contains the active key, which the identity check in the
                // loop filters out so it is not evaluated twice.
                var licenseKeys = _licenseKeyRepository.FindAllByAccount(account.Id);
                foreach (var loopLicenseKey in licenseKeys)
                {
                    // Checked before each key so a cancelled run stops between keys without
                    // evaluating the rest.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    if (loopLicenseKey != null && loopLicenseKey.HasToken)
                    {
                        // When there is no active key, every key with a token is evaluated here,
                        // each without refresh.
                        if (licenseKey == null || licenseKey.Id != loopLicenseKey.Id)
                        {
                            await EvaluateLicenseKeyAsync(account, loopLicenseKey, false, interval, cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the outer handler instead of being reported as
                // an account failure.
                throw;
            }
            catch (Exception ex)
            {
                // Failures here, such as reading the keys, are reported with account identifiers;
                // per-key failures are already caught inside EvaluateLicenseKeyAsync and do not
                // arrive here.
                _logger.Warn($"Error occurred during license evaluation for account (AccountId={account.Id}, UserId={account.UserIdHash}, SessionUUID={account.SessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateAccountLicensesAsync FailedWithException(AccountId={account.Id}, UserId={account.UserIdHash}, SessionUUID={account.SessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorLicenseEvaluation_EvaluateAccountLicensesAsync_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(
                    false, 
                    $"Evaluate licenses for account {account.Id} failed.", 
                    ex,
                    "WebPortalClient.LicenseEvaluation.EvaluateAccountLicensesAsync",
                    account.UserId, 
                    false,
                    false));
            }
        }

        /// <summary>
        /// Runs checks on one key in a fixed order, stopping at the first that applies: clock skew,
        /// key or license expiry, token period not started, license period not started, invalid
        /// token, and finally an optional refresh. The first three failing checks that end in
        /// removal delete the key through the license service.
        /// </summary>
        private async Task EvaluateLicenseKeyAsync(
            Account account,
            LicenseKey licenseKey,
            bool refreshLicenseTokenIfNecessary,
            TimeSpan interval,
            CancellationToken cancellationToken)
        {
            // Captured before any work so the log and event texts below stay the same even if the
            // key is removed during evaluation.
            var licenseKeyForLogging = licenseKey.Key;
            var userIdHashForLogging = account.UserIdHash;
            var clockSkew = _systemTimeEvaluationService.SystemTimeLastMeasuredClockSkew;
            var clockSkewForLogging = clockSkew.HasValue ? (Math.Round(clockSkew.Value.TotalSeconds, 2).ToString(CultureInfo.InvariantCulture) + "s") : "?";
            // Repeats the run-level skew guard because a refresh of an earlier key in the same run
            // can store a new, larger skew.
            if (clockSkew.HasValue)
            {
                if (Math.Abs(clockSkew.Value.TotalMinutes) > _systemTimeEvaluationService.MaxAllowedClockSkew.TotalMinutes)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync SkippedBecauseInvalidSystemTimeDetected(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging})");
                    return;
                }
            }

            try
            {
                var licenseToken = licenseKey.Token;
                _logger.Debug($"EvaluateLicenseKeyAsync license token operation started (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging})");

                // Expiry is judged against the server-corrected time, so a wrong local clock does
                // not remove a key early or keep it late.
                if (licenseKey.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Warn($"EvaluateLicenseKeyAsync Expired license or license key detected (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging}).");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync ExpiredLicenseOrLicenseKeyDetected(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging})");
                    _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey);
                    return;
                }
                
                // A token whose time period has not started yet is left as it is, neither removed
                // nor refreshed, and is checked again on a later run.
                if (licenseToken.IsTokenTimePeriodNotStartedYetBasedOnValidationResult)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync SkippedBecauseTokenTimePeriodNotStartedYet(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging})");
                    return;
                }

                if (licenseToken.IsLicenseTimePeriodNotStartedYetBasedOnValidationResult)
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync SkippedBecauseLicenseTimePeriodNotStartedYet(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging})");
                    return;
                }
                
                // Reached only after the expiry and not-yet-started checks, so this removal covers
                // the remaining validation failures.
                if (licenseToken.IsValid(true) == false)
                {
                    _logger.Warn($"EvaluateLicenseKeyAsync Invalid license token detected (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging}).");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync InvalidLicenseTokenDetected(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging})");
                    _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.InvalidToken);
                    return;
                }
                
                // The grace period is twice the run interval: with a 30-minute interval it is 60
                // minutes, so a token is refreshed while at least one more run can happen before
                // it lapses.
                var expirationGracePeriod = interval.Add(interval);
                // Only the active key may be refreshed; other keys pass every check above and then
                // keep their current token.
                if (refreshLicenseTokenIfNecessary && licenseToken.ShouldRefresh(expirationGracePeriod, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
                {
                    _logger.Warn($"EvaluateLicenseKeyAsync ShouldRefresh token detected (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging}).");
                    ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync.RefreshLicenseTokenCommand(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ValidationResult={(int)licenseToken.ValidationResult}, ClockSkew={clockSkewForLogging})");
                    
                    // The grace period is passed on to the command along with the key and account.
                    var refreshLicenseTokenCommand = new RefreshLicenseTokenCommand(account.Id, licenseKey.Key, expirationGracePeriod, true, null);
                    var refreshLicenseTokenResult = await _commandDispatcher.SendAsync<RefreshLicenseTokenCommand, RefreshLicenseTokenResult>(refreshLicenseTokenCommand, cancellationToken);
                    if (refreshLicenseTokenResult.IsSuccess())
                    {
                        // A successful result may report that the refresh was skipped, in which
                        // case the token is unchanged and no update event is raised.
                        if (!refreshLicenseTokenResult.SkippedRefresh)
                        {
                            LicenseTokenUpdated?.Invoke(this, new SoftwareLicenseTokenUpdatedEventArgs(_clientId, account.Id, refreshLicenseTokenResult.LicenseKey.Key, refreshLicenseTokenResult.LicenseKey.Token.Jwt, UpdateSoftwareLicenseTokenTrigger.TokenRefreshed));
                        }
                    }
                    else
                    {
                        if (refreshLicenseTokenResult.IsCancelled)
                        {
                            // A cancelled refresh ends evaluation of this key by rethrowing its
                            // stored exception instead of being handled as a refresh failure.
                            throw refreshLicenseTokenResult.Exception;
                        }
                        if (refreshLicenseTokenResult.InvalidSystemTimeDetected)
                        {
                            // Relies on the result's exception being an InvalidSystemTimeException
                            // with a measured skew; otherwise the cast or Value throws and the
                            // general handler below reports it.
                            var systemTimeEvaluationResult = ((InvalidSystemTimeException)refreshLicenseTokenResult.Exception).SystemTimeEvaluationResult;
                            // Storing the new skew makes the skew guards in this method and in
                            // DoWorkInternalAsync skip work on later evaluations while it exceeds
                            // the maximum.
                            _systemTimeEvaluationService.SetLastMeasuredClockSkew(systemTimeEvaluationResult.ClockSkew.Value);
                            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync InvalidSystemTimeDetected(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, {systemTimeEvaluationResult})");
                            
                            // The key is kept in this case, since the failure comes from the clock
                            // and not from the license.
                            _systemTimeEvaluationService.RaiseInvalidSystemTimeDetectedEvent(this, new InvalidSystemTimeDetectedEventArgs(systemTimeEvaluationResult));
                        }
                        else if (refreshLicenseTokenResult.LicenseOrLicenseKeyExpired)
                        {
                            _logger.Warn($"Unable to refresh license token, because license or license key already expired (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging}).");
                            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync ExpiredLicenseOrLicenseKeyDetected(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging})");
                            // Unlike the other refresh failures, this removes the key without
                            // first checking whether the token itself has expired.
                            _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredLicenseOrLicenseKey);
                        }
                        else if (refreshLicenseTokenResult.SessionTerminationRequested || refreshLicenseTokenResult.SessionTerminationInProgress)
                        {
                            // Falls back to local UTC time when no server-corrected time is
                            // available; only a definite true counts as expired.
                            var isLicenseTokenExpired = licenseToken.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc ?? DateTimeOffset.UtcNow) == true;
                            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync RefreshLicenseTokenSessionTerminationRequested(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, ClockSkew={clockSkewForLogging}, IsTerminationAlreadyInProgress={refreshLicenseTokenResult.SessionTerminationInProgress}, TerminationMessage={(refreshLicenseTokenResult.SessionTerminationMessage ?? "")})");
                            
                            // Termination is started here only when requested; when one is already
                            // in progress only the event is recorded, and the expiry check below
                            // still runs.
                            if (refreshLicenseTokenResult.SessionTerminationRequested)
                            {
                                await _sessionService.TerminateSessionAsync(account.Session.Id, refreshLicenseTokenResult.SessionTerminationMessage);
                            }

                            // A token that has not expired stays usable, so the key is kept until
                            // its token lapses.
                            if (isLicenseTokenExpired)
                            {
                                _logger.Warn($"Unable to refresh expired license token (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, ClockSkew={clockSkewForLogging}).");
                                _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredToken);
                            }
                        }
                        else if (refreshLicenseTokenResult.SessionExpired)
                        {
                            var isLicenseTokenExpired = licenseToken.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc ?? DateTimeOffset.UtcNow) == true;
                            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync RefreshLicenseTokenSessionExpired(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, ClockSkew={clockSkewForLogging})");
                            
                            // The session is marked expired through the session service, and the
                            // key is removed only if its token has already expired.
                            _sessionService.RaiseSessionExpired(account.Session.Id);
                            if (isLicenseTokenExpired)
                            {
                                _logger.Warn($"Unable to refresh expired license token (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, ClockSkew={clockSkewForLogging}).");
                                _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredToken);
                            }
                        }
                        else
                        {
                            // Covers every other failure; a failure that needs a new user login is
                            // recorded as a session event but raises no ClientError.
                            var userLoginRequired = refreshLicenseTokenResult.UserLoginRequired;
                            var isLicenseTokenExpired = licenseToken.IsExpired(_systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc ?? DateTimeOffset.UtcNow) == true;
                            ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync RefreshLicenseTokenFailed(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, UserLoginRequired={userLoginRequired}, ClockSkew={clockSkewForLogging})");
                            
                            if (!userLoginRequired)
                            {
                                ClientError?.Invoke(this, new ClientErrorEventArgs(
                                    false, 
                                    refreshLicenseTokenResult.ErrorMessage, 
                                    refreshLicenseTokenResult.Exception,
                                    refreshLicenseTokenResult.ErrorReportingAdditionalMessage,
                                    account.UserId, 
                                    false,
                                    false));
                            }
                            // As in the session branches, the key is removed only if its current
                            // token has already expired, so a short outage does not cost a still
                            // valid token.
                            if (isLicenseTokenExpired)
                            {
                                _logger.Warn($"Unable to refresh expired license token (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, LicenseTokenExpired={isLicenseTokenExpired}, ClockSkew={clockSkewForLogging}).");
                                _licenseService.RemoveLicenseKey(licenseKey, RemoveSoftwareLicenseKeyTrigger.ExpiredToken);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the account-level and run-level handlers see the cancellation and
                // stop, instead of continuing with the next key.
                throw;
            }
            catch (Exception ex)
            {
                // Catching here keeps one failing key from aborting the loop over the account's
                // remaining keys.
                _logger.Warn($"Error occurred during license key evaluation (AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging}). {ex}");
                ErrorReporting.AddSessionEvent($"WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync FailedWithException(AccountId={account.Id}, UserId={userIdHashForLogging}, SessionUUID={account.SessionUuid}, LicenseKey={licenseKeyForLogging}, ClockSkew={clockSkewForLogging})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorLicenseEvaluation_EvaluateLicenseKeyAsync_Exception");
                ClientError?.Invoke(this, new ClientErrorEventArgs(
                    false, 
                    $"Evaluate license key {licenseKey.Key} failed.", 
                    ex,
                    "WebPortalClient.LicenseEvaluation.EvaluateLicenseKeyAsync",
                    account.UserId, 
                    false,
                    false));
            }
        }
    }
}
