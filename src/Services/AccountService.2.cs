/*
 * Keeps the locally stored user accounts in step with the web portal: it logs accounts in and out,
 * removes and activates them, and clears stored sessions that are no longer logged in. Login first
 * builds and validates a session through SessionService. It then stores the API links, fetches the
 * user details from the API, and saves the account as the active one. After that it raises
 * AccountAdded, AccountLoggedIn and ActiveAccountChanged, in that order. Each Raise helper first
 * appends an entry to the event log repository and then invokes the matching .NET event, so the
 * stored log and subscribers see the same sequence. Login and logout failures are reported through
 * ClientError and a specific failure event, and the method returns null instead of throwing;
 * RemoveAccountAsync and ActivateAccount throw InvalidOperationException when their preconditions
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.ClientDataStore.Repositories;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Models.Events;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Service-layer class that abstracts data storage, API calls and event raising for accounts.
    /// </summary>
    /// <remarks>
    /// This class is thread-safe, i.e. its public methods and properties may be accessed concurrently.
    /// </remarks>
    internal sealed class AccountService
    {
        #region Private fields

        /// <summary>
        /// Client identifier written into every event-log entry this service creates and into
        /// several of the event-argument objects it raises.
        /// </summary>
        private readonly long _clientId;
        private readonly ILogger _logger;
        private readonly WebPortalApiClient _apiClient;
        private readonly SessionService _sessionService;
        private readonly AccountRepository _accountRepository;
        private readonly SessionRepository _sessionRepository;
        private readonly EventLogRepository _logRepository;
        private readonly ApiResourcesRepository _apiResourcesRepository;

        #endregion

        /// <summary>
        /// The repositories are read once from the provider and kept for the lifetime of the
        /// service. logger, apiClient and sessionService are null-checked, but clientId is taken as
        /// given.
        /// </summary>
        public AccountService(
            long clientId,
            ILogger logger,
            WebPortalApiClient apiClient,
            SessionService sessionService,
            IRepositoryProvider provider)
        {
            // The provider is checked first because the repository assignments below dereference
            // it.
            Verify.EnsureArgumentNotNull(provider, nameof(provider));

            _clientId = clientId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;
            _logRepository = provider.EventLogRepository;
            _apiResourcesRepository = provider.ApiResourcesRepository;
        }

        /// <summary>
        /// Raised when a client error must be notified. E.g. a database exception raised due to an error, or a crash of the WebPortal service.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Raised when login failed. E.g. due to a network error, wrong username or password, or changed password ...
        /// </summary>
        public event EventHandler<AccountLoginFailedEventArgs> AccountLoginFailed;

        /// <summary>
        /// Raised when a user has logged in with a user account.
        /// </summary>
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;

        /// <summary>
        /// Raised when a user has logged out.
        /// </summary>
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;

        /// <summary>
        /// Raised when the client failed to log out. Usually an internal error has occurred.
        /// </summary>
        public event EventHandler<AccountLogoutFailedEventArgs> AccountLogoutFailed;

        /// <summary>
        /// Raised when a new user account has been activated,
        /// </summary>
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        /// <summary>
        /// Raised when a new user account has been added, i.e. when a user has logged in to a new account.
        /// </summary>
        public event EventHandler<AccountAddedEventArgs> AccountAdded;

        /// <summary>
        /// Raised when a user account has been removed.
        /// </summary>
        public event EventHandler<AccountRemovedEventArgs> AccountRemoved;

        /// <summary>
        /// Raised when the client logs out.
        /// </summary>
        public event EventHandler LoggingOut;

        /// <summary>
        /// Refuses to remove the active account. A missing account is only logged, not an error. A
        /// logged-in account is logged out, including the server request, before its record is
        /// deleted and AccountRemoved is raised.
        /// </summary>
        public async Task RemoveAccountAsync(long accountId)
        {
            _logger.Trace($"RemoveAccountAsync (AccountId={accountId})");

            // When no account is active, activeAccount is null, the null-conditional comparison is
            // false, and removal goes ahead.
            Account activeAccount = _accountRepository.GetActiveAccount(false);
            if (activeAccount?.Id == accountId)
            {
                throw new InvalidOperationException("The active account must not be removed.");
            }

            // This loaded instance is kept after the record is deleted, because
            // RaiseAccountRemoved reads Id, UserId, IdentityProvider and HasRealIdentity from it.
            var account = _accountRepository.Get(accountId, eagerLoading: true);
            if (account == null)
            {
                _logger.Warn($"The account does not exist (AccountId={accountId})");
                return;
            }

            if (account.IsLoggedIn())
            {
                // The Account returned by LogoutAccountAsync is not checked, so a logout that
                // fails and returns null still leads to the account being deleted.
                await LogoutAccountAsync(accountId, LogoutTrigger.UserLogout, sendLogoutRequest: true);
            }

            // Delete runs before the log entry and the event, so if Delete throws, no
            // AccountRemoved entry is written or raised.
            _accountRepository.Delete(accountId);
            RaiseAccountRemoved(account);
        }

        /// <summary>
        /// Launch asynchronous login of the user and then synchronization of its datas.
        /// </summary>
        public async Task<Account> LoginAccountAsync(LoginMessage loginMessage)
        {
            // Runs in two guarded phases: session creation and validation, then persistence and
            // user details. A failure in either phase raises ClientError and then
            // AccountLoginFailed and returns null, so callers must test the result rather than
            // catch.
            Verify.EnsureArgumentNotNull(loginMessage, nameof(loginMessage));

            // These null-to-empty replacements feed only logging, event args and the repository
            // lookup; CreateSession below still receives the raw, possibly null message fields.
            var userId = loginMessage.Username ?? string.Empty;
            var identityProvider = loginMessage.IdentityProvider ?? string.Empty;
            var sessionUuid = loginMessage.SessionUuid ?? string.Empty;
            // The same static API version is used for the new session, the stored ApiResources and
            // the user-details request.
            var apiVersion = WebPortalClient.ApiVersion;

            Session session = null;
            try
            {
                session = _sessionService.CreateSession(loginMessage.Username, loginMessage.IdentityProvider, apiVersion, loginMessage.SessionUuid, loginMessage.AccessToken, loginMessage.RefreshToken, loginMessage.SessionToken, "my.welnodor");
                // Any exception from CreateSession or EnsureValid is caught below before this
                // method has written anything to the repositories.
                session.EnsureValid();
            }
            catch (Exception ex)
            {
                // Only the user id is hashed for the log; the identity provider and session UUID
                // are written as they are.
                _logger.Warn($"Login failed (UserId={WebPortalStatistics.HashUserIdForStatistics(userId)}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount_TokenValidation");
                ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: true, $"Login failed.", ex, "WebPortalClient.AccountService.LoginAccountAsync.SessionValidation"));
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error, ex));
                return null;
            }

            try
            {
                var accountAdded = false;
                // Read before the logged-in account is stored, so the comparison further down is
                // against the account that was active before this login.
                Account lastActiveAccount = _accountRepository.GetActiveAccount(eagerLoading: false);

                // The links and their signature are saved before the user-details request, so they
                // stay stored even when that request fails and the login is abandoned.
                var apiResources = new ApiResources(apiVersion, ApiLinks.CreateFromLinks(loginMessage.Links), loginMessage.LinksSignature);
                _apiResourcesRepository.AddOrUpdate(apiResources);

                // The account is matched by userId plus identityProvider. When there is no match,
                // a new in-memory account is created and AccountAdded is raised later; it is
                // persisted only by the AddOrUpdate call further down.
                var account = _accountRepository.Get(userId, identityProvider, eagerLoading: true);
                if (account == null)
                {
                    account = new Account(userId, identityProvider, loginMessage.UserHasRealIdentity);
                    accountAdded = true;
                }
                account.Session = session;

                // get user details, i.e. first/last name
                Reply<UserDetails> detailsReply = await GetUserDetailsAsync(apiVersion, session.AccessToken, apiResources.Links);
                // A failed details request aborts the login before the account is saved or
                // activated. ClientError then carries a FailedRequestException built from the
                // reply's error text, and AccountLoginFailed carries no exception.
                if (detailsReply.IsSuccess())
                {
                    account.Details = detailsReply.Content;
                }
                else
                {
                    _logger.Error($"Get user details request failed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(userId)}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {detailsReply.GetFormattedErrorMessage(true)}");
                    DentalConfig.ErrorReporting.AddSessionEvent($"WebPortalClient.GetUserDetailsFailed(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(userId)}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount_GetUserDetails");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: true, $"Login failed.", new FailedRequestException(detailsReply.GetFormattedErrorMessage(true), null), detailsReply.ErrorReportingAdditionalMessage));
                    AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error, null));
                    return null;
                }

                // Stored in UTC.
                account.LastLogin = DateTimeOffset.UtcNow;
                account.IsActive = true;
                // overwrite: true replaces any stored record for this account with the in-memory
                // one, including the new session and details. SetActiveAccount then marks it
                // active in the store.
                _accountRepository.AddOrUpdate(account, overwrite: true);
                _accountRepository.SetActiveAccount(account.Id);

                _logger.Info($"Login succeeded (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(userId)}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");

                // Example: if account 5 was active and the user logs in to account 5 again, this
                // is false and ActiveAccountChanged is not raised; if no account or account 3 was
                // active, it is true.
                var hasAccountChanged = lastActiveAccount == null || lastActiveAccount.Id != account.Id;

                // New accounts are announced before the login, and the active-account change comes
                // last.
                if (accountAdded)
                {
                    RaiseAccountAdded(account);
                }
                RaiseAccountLoggedIn(account);
                if (hasAccountChanged)
                {
                    RaiseActiveAccountChanged(lastActiveAccount, account);
                }

                return account;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Login failed (UserId={WebPortalStatistics.HashUserIdForStatistics(userId)}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {ex}");
                WebPortalStatistics.StatisticsLogUsage($"WebPortalClient.ErrorAccountService_LoginAccount");
                ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: true, $"Login failed.", ex, "WebPortalClient.AccountService.LoginAccountAsync"));
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error, ex));
                return null;
            }
        }

        /// <returns>The account being logged out, or null if the account does not exist or the logout failed</returns>
        public async Task<Account> LogoutAccountAsync(long accountId, LogoutTrigger trigger, bool sendLogoutRequest = true)
        {
            // Returns null for an unknown account, returns the account unchanged when it is
            // already logged out, and otherwise optionally notifies the server before tearing down
            // local state.
            _logger.Trace($"LogoutAccountAsync (AccountId={accountId})");

            Account account = _accountRepository.Get(accountId, eagerLoading: true);

            if (account == null)
            {
                _logger.Warn($"Account does not exist (AccountId={accountId})");
                return null;
            }

            // A non-null result therefore does not prove a logout took place.
            if (!account.IsLoggedIn())
            {
                _logger.Warn($"Account is already logged out (AccountId={accountId})");
                return account;
            }

            // We call the web portal API endpoint "logout" to provide the server with the option to
            // perform server-side logout tasks.
            // Note that we ignore any error reported by the web portal service at this point(so we continue with local logout
            // even when the HTTP call fails), but we log an error.
            if (sendLogoutRequest && account.HasSession)
            {
                try
                {
                    // Captured before account.Session may be replaced by the refreshed session;
                    // the request context below is looked up with this id.
                    long sessionId = account.Session.Id;

                    // We refresh the session because the access token may have expired at this time
                    RefreshSessionResult sessionRefreshResult = await _sessionService.RefreshSessionAsync(sessionId, sessionTokenExpiresIn: null, accessTokenExpiresIn: null, sessionHasChanged: false);

                    // When the refresh does not succeed, the server logout is skipped without any
                    // log entry, and local logout still continues.
                    if (sessionRefreshResult.IsSuccess())
                    {
                        account.Session = sessionRefreshResult.Session;

                        var logoutRequest = new LogoutRequest()
                        {
                            RefreshToken = account.Session.RefreshToken,
                        };
                        WebPortalRequestContext context = _apiClient.ContextProvider.GetContext(sessionId);
                        // The reply of LogoutAsync is not inspected; only thrown exceptions reach
                        // the catch below.
                        await _apiClient.LogoutAsync(logoutRequest, context, timeout: null);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to refresh session during logout operation. {ex}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LogoutAccount_Request");
                    // Marked isRelevant: false, unlike the persistence failure further down, which
                    // is reported as relevant.
                    ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: false, "Failed to refresh session during logout operation.", ex, "WebPortalClient.AccountService.LogoutAccountAsync.Request"));
                }
            }

            try
            {
                // Captured before IsActive is cleared, so the log entry and event args report
                // whether the account was active when logout began.
                var isActive = account.IsActive;
                if (account.IsActive)
                {
                    account.IsActive = false;
                    _accountRepository.ClearActiveAccount();
                    // ActiveAccountChanged (old = this account, new = null) fires before the
                    // session is deleted and before LoggingOut and AccountLoggedOut.
                    RaiseActiveAccountChanged(account, null);
                }

                // The session record is deleted by account id, not by session id.
                _sessionRepository.Delete(account.Id);
                _logRepository.Add(new AccountLoggedOutEvent(_clientId, wasActiveAccount: isActive, trigger: trigger)
                {
                    UserAccountId = account.Id,
                    UserId = account.UserId,
                    IdentityProvider = account.IdentityProvider,
                    SessionUuid = account.SessionUuid,
                    HasRealIdentity = account.HasRealIdentity,
                });

                // Read before RemoveAllSessions runs, so the AccountLoggedOut args carry the value
                // from before the sessions were removed.
                var sessionUuid = account.SessionUuid;
                account.RemoveAllSessions();

                // Both events fire only after the store and the log have been updated.
                LoggingOut?.Invoke(this, EventArgs.Empty);
                AccountLoggedOut?.Invoke(this, new AccountLoggedOutEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, sessionUuid, account.HasRealIdentity, wasActiveAccount: isActive, trigger: trigger));

                return account;
            }
            catch (ObjectDisposedException)
            {
                _logger.Warn($"The logout operation has been aborted since the database has already been disposed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)})");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Logout failed (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LogoutAccount_DBException");
                ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: true, $"Logout failed.", ex, "WebPortalClient.AccountService.LogoutAccountAsync.Persist"));
                AccountLogoutFailed?.Invoke(this, new AccountLogoutFailedEventArgs(account.Id, account.UserId, account.IdentityProvider, ex));
                return null;
            }
        }

        /// <summary>
        /// Logs out all users with expired sessions, i.e. all users that still have a stored session but are no longer logged in
        /// (without having called the 'logout' endpoint of the web portal service).
        /// </summary>
        public void LogoutAccountsWithExpiredSessions()
        {
            // Handles only accounts that still have a session but for which IsLoggedIn is false.
            // Only DataStoreException is caught, per account, so one failing account does not stop
            // the loop; any other exception type ends it.
            var accounts = _accountRepository.GetAll(eagerLoading: true);
            foreach (var account in accounts)
            {
                // Example: a logged-in account is skipped, an account without a session is
                // skipped, and an account with a session that is not logged in is cleaned up.
                if (account.IsLoggedIn() || !account.HasSession)
                {
                    continue;
                }

                bool wasActiveAccount = account.IsActive;

                try
                {
                    _sessionRepository.Delete(account.Id);
                    _logRepository.Add(new AccountLoggedOutEvent(_clientId, wasActiveAccount: wasActiveAccount, trigger: LogoutTrigger.ExpiredOrInvalidSession)
                    {
                        UserAccountId = account.Id,
                        UserId = account.UserId,
                        IdentityProvider = account.IdentityProvider,
                        SessionUuid = account.SessionUuid,
                        HasRealIdentity = account.HasRealIdentity,
                    });

                    // Note that we don't need to raise the 'AccountLoggedOut' and the 'LoggingOut' events, since the client has not been notified
                    // of this account being logged in, and the account has not been activated.

                    if (wasActiveAccount)
                    {
                        // Only a log entry is written for the change of active account;
                        // ActiveAccountChanged is not raised, and the in-memory IsActive flag is
                        // left as it is.
                        _accountRepository.ClearActiveAccount();
                        _logRepository.Add(new ActiveAccountChangedEvent(_clientId)
                        {
                            NewActiveUserAccountId = null,
                            OldActiveUserAccountId = account.Id,
                        });
                    }
                }
                catch (DataStoreException ex)
                {
                    _logger.Warn($"Failed to remove expired session (AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}). {ex}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LogoutAccountsWithExpiredSessions");
                    DentalConfig.ErrorReporting.AddSessionEvent($"WebPortalClient.FailedToRemoveExpiredSession(UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                    // Reported as not relevant, and the loop moves on to the next account.
                    ClientError?.Invoke(this, new ClientErrorEventArgs(isRelevant: false, $"Could not refresh session during logout operation.", ex, "WebPortalClient.AccountService.LogoutAccountsWithExpiredSessions"));
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for an unknown or logged-out account. There is no check
        /// against the current active account, so re-activating it still logs and raises
        /// ActiveAccountChanged with the same account as old and new.
        /// </summary>
        public Account ActivateAccount(long accountId)
        {
            Account activatedAccount = _accountRepository.Get(accountId, eagerLoading: true);
            // Read before validation but used only once both checks pass.
            Account previousActiveAccount = _accountRepository.GetActiveAccount(eagerLoading: false);

            if (activatedAccount == null)
            {
                throw new InvalidOperationException($"The account doesn't exist (AccountId={accountId})");
            }

            if (!activatedAccount.IsLoggedIn())
            {
                throw new InvalidOperationException($"The account can not be activated because the user is not logged into the account (AccountId={accountId})");
            }

            _accountRepository.SetActiveAccount(activatedAccount.Id);
            // Only the in-memory flag is set here; the store is updated through SetActiveAccount,
            // not through AddOrUpdate.
            activatedAccount.IsActive = true;
            RaiseActiveAccountChanged(previousActiveAccount, activatedAccount);

            return activatedAccount;
        }

        /// <summary>
        /// This and the query methods below pass straight through to the account repository,
        /// without logging or events.
        /// </summary>
        public IReadOnlyList<Account> GetAll(bool eagerLoading = true)
        {
            return _accountRepository.GetAll(eagerLoading);
        }

        public Account Get(long accountId, bool eagerLoading = true)
        {
            return _accountRepository.Get(accountId, eagerLoading);
        }

        public Account Get(string userId, string identityProvider, bool eagerLoading = true)
        {
            return _accountRepository.Get(userId, identityProvider, eagerLoading);
        }

        public bool TryGetActiveAccountId(out long? accountId)
        {
            return _accountRepository.TryGetActiveAccountId(out accountId);
        }

        public bool TryGetActiveAccount(out Account account, bool eagerLoading = true)
        {
            return _accountRepository.TryGetActiveAccount(out account, eagerLoading);
        }

        #region Private methods

        /// <remarks>
        /// This method adds a database log entry, and it raises the ActiveAccountChanged event.
        /// The method does not notify the clients, i.e. a separate notification to all clients must be broadcasted.
        /// </remarks>
        private void RaiseActiveAccountChanged(IAccount oldUserAccount, IAccount newUserAccount)
        {
            // Either side may be null. Login with no previously active account gives Old = null,
            // and logout gives New = null.
            _logRepository.Add(new ActiveAccountChangedEvent(clientId: _clientId)
            {
                NewActiveUserAccountId = newUserAccount == null ? null : (long?)newUserAccount.Id,
                OldActiveUserAccountId = oldUserAccount == null ? null : (long?)oldUserAccount.Id,
            });
            ActiveAccountChanged?.Invoke(this, new ActiveAccountChangedEventArgs(oldUserAccount, newUserAccount));
        }

        /// <summary>
        /// As in the other Raise helpers, the log entry is added first, so if adding it throws, the
        /// event is not raised.
        /// </summary>
        private void RaiseAccountAdded(Account account)
        {
            _logRepository.Add(new AccountAddedEvent(_clientId)
            {
                UserAccountId = account.Id,
                UserId = account.UserId,
                IdentityProvider = account.IdentityProvider,
                HasRealIdentity = account.HasRealIdentity,
            });
            AccountAdded?.Invoke(this, new AccountAddedEventArgs(_clientId, account));
        }

        private void RaiseAccountRemoved(Account account)
        {
            _logRepository.Add(new AccountRemovedEvent(_clientId)
            {
                UserAccountId = account.Id,
                UserId = account.UserId,
                IdentityProvider = account.IdentityProvider,
                HasRealIdentity = account.HasRealIdentity,
            });
            AccountRemoved?.Invoke(this, new AccountRemovedEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, account.HasRealIdentity));
        }

        /// <summary>
        /// The log entry gets an empty string when SessionUuid is null, but the event args receive
        /// the raw, possibly null value.
        /// </summary>
        private void RaiseAccountLoggedIn(Account account)
        {
            _logRepository.Add(new AccountLoggedInEvent(_clientId)
            {
                UserAccountId = account.Id,
                UserId = account.UserId,
                IdentityProvider = account.IdentityProvider,
                HasRealIdentity = account.HasRealIdentity,
                SessionUuid = account.SessionUuid ?? string.Empty,
            });
            AccountLoggedIn?.Invoke(this, new AccountLoggedInEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, account.SessionUuid, account.HasRealIdentity));
        }

        #endregion

        #region Private methods (Web portal API calls)

        /// <summary>
        /// Calls the web portal API to obtain the details of the current user (e.g. first name, last name, etc)
        /// </summary>
        /// <returns>The details of the current user</returns>
        private async Task<Reply<UserDetails>> GetUserDetailsAsync(ApiVersion apiVersion, string accessToken, ApiLinks links)
        {
            // Builds a fresh context from the supplied version, token and links, instead of
            // looking one up through ContextProvider by session id as logout does.
            var context = new WebPortalRequestContext(apiVersion, accessToken, links);
            Reply<UserDetailsResponse> reply = await _apiClient.GetCurrentUserAsync(context, null);

            // On success the response is copied field by field into UserDetails: the response Id
            // becomes ExternalUserId, and ApiVersion is taken from the request context.
            if (reply.IsSuccess())
            {
                return new Reply<UserDetails>(reply.EndpointName, reply.RequestId)
                {
                    StatusCode = reply.StatusCode,
                    Content = new UserDetails()
                    {
                        ApiVersion = context.ApiVersion,
                        ExternalUserId = reply.Content.Id,
                        Title = reply.Content.Title,
                        UserType = reply.Content.UserType,
                        FirstName = reply.Content.FirstName,
                        LastName = reply.Content.LastName,
                        EMailAddress = reply.Content.EMailAddress,
                        PreferredLanguage = reply.Content.PreferredLanguage,
                        IsEnabled = reply.Content.IsEnabled,
                    },
                };
            }

            // On failure Content is null, and the error message, error-reporting text, exception
            // and status code are copied so the caller can report them; the success branch copies
            // only the status code.
            return new Reply<UserDetails>(reply.EndpointName, reply.RequestId)
            {
                Content = null,
                ErrorMessage = reply.ErrorMessage,
                ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage,
                Exception = reply.Exception,
                StatusCode = reply.StatusCode,
            };
        }

        #endregion
    }
}
