using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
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
using Welnodor.WebPortalClient.Models.Events;
using DentalConfig;

namespace Welnodor.WebPortalClient.Services
{
    /// <summary>
    /// Service for accessing account related operations such as account access.
    /// </summary>
    internal sealed class AccountService
    {
        /// <summary>
        /// Raised when an error has occured within the account service.
        /// </summary>
        /// <remarks>
        /// Errors might occur during login operation, logout operation or when setting the active account.
        /// </remarks>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Raised when the login process failed.
        /// </summary>
        /// <remarks>
        /// The event is raised in all cases different from "login succedded".
        /// This includes errors that could occur within a login retry or when the user has cancelled the login process.
        /// </remarks>
        public event EventHandler<AccountLoginFailedEventArgs> AccountLoginFailed;

        /// <summary>
        /// Raised when the user has logged into an account successfully.
        /// </summary>
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;

        /// <summary>
        /// Raised when the user has been logged out from an account.
        /// </summary>
        /// <remarks>
        /// It does not matter if the user has initiated the log out process or the log out was triggered because of other reasons such as session refreshment failed.
        /// </remarks>
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;

        /// <summary>
        /// Raised when logout has failed.
        /// </summary>
        /// <remarks>
        /// This event is raised when an error occured during the persistence of the account state change.
        /// </remarks>
        public event EventHandler<AccountLogoutFailedEventArgs> AccountLogoutFailed;

        /// <summary>
        /// Raised when another account than the currently active one is set active.
        /// </summary>
        /// <remarks>
        /// In addition to the login process, this event is also raised when another account than the currently active one is activated by the SDK user.
        /// </remarks>
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        /// <summary>
        /// Raised when an account has been added to the SDK.
        /// </summary>
        public event EventHandler<AccountAddedEventArgs> AccountAdded;

        /// <summary>
        /// Raised when an account has been removed from the SDK.
        /// </summary>
        public event EventHandler<AccountRemovedEventArgs> AccountRemoved;

        private readonly long _clientId;
        private readonly ILogger _logger;
        private readonly WebPortalApiClient _apiClient;
        private readonly IEmbeddedBrowserService _embeddedBrowserService;
        private readonly AccountRepository _accountRepository;
        private readonly SessionRepository _sessionRepository;
        private readonly EventLogRepository _logRepository;
        private readonly ApiResourcesRepository _apiResourcesRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountService"/> class.
        /// </summary>
        /// <param name="clientId">ID of the SDK client that instantiated this service.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="apiClient">Instance of the <see cref="WebPortalApiClient"/> class that the service will use.</param>
        /// <param name="embeddedBrowserService">Instance of the <see cref="IEmbeddedBrowserService"/> that the service will use.</param>
        /// <param name="provider">The data store provider.</param>
        public AccountService(
            long clientId,
            ILogger logger,
            WebPortalApiClient apiClient,
            IEmbeddedBrowserService embeddedBrowserService,
            IRepositoryProvider provider)
        {
            Verify.EnsureArgumentNotNull(provider, nameof(provider));

            _clientId = clientId;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _embeddedBrowserService = embeddedBrowserService ?? throw new ArgumentNullException(nameof(embeddedBrowserService));

            // The repositories are read from the provider once, here, and the provider itself is
            // not kept.
            _accountRepository = provider.AccountRepository;
            _sessionRepository = provider.SessionRepository;
            _logRepository = provider.EventLogRepository;
            _apiResourcesRepository = provider.ApiResourcesRepository;
        }

        /// <summary>
        /// Removes an account.
        /// </summary>
        /// <param name="accountId">The ID of the account to remove.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">When the active account should be removed.</exception>
        public async Task RemoveAccountAsync(long accountId)
        {
            _logger.Trace($"{nameof(RemoveAccountAsync)} (AccountId={accountId})");

            // The active account is rejected before any lookup. eagerLoading is false because only
            // the Id is compared.
            if (_accountRepository.GetActiveAccount(eagerLoading: false)?.Id == accountId)
            {
                throw new InvalidOperationException("The active account must not be removed.");
            }

            var account = _accountRepository.Get(accountId, true);
            if (account == null)
            {
                // Removing an account that does not exist only logs a warning, so a second removal
                // neither throws nor raises an event.
                _logger.Warn($"The account does not exist (AccountId={accountId})");
            }
            else
            {
                if (account.IsLoggedIn())
                {
                    // The result is not checked. A failed logout returns null and the account is
                    // still deleted below.
                    await LogoutAccountAsync(accountId, LogoutTrigger.UserLogout);
                }

                _accountRepository.Delete(accountId);

                // The account loaded before the delete supplies the event data.
                RaiseAccountRemoved(account);
            }
        }

        /// <summary>
        /// Performs an account login by using the specified session.
        /// </summary>
        /// <param name="session">The session to use to login.</param>
        /// <returns></returns>
        public async Task<Account> LoginAccountAsync(Session session)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));

            // Null fields become empty strings so that log lines and event args never carry null.
            // A missing UserId is hashed as the empty string.
            var userId = session.UserId ?? "";
            var userIdHash = WebPortalStatistics.HashUserIdForStatistics(userId);
            var identityProvider = session.IdentityProvider ?? "";
            var sessionUuid = session.SessionUuid ?? "";

            var apiVersion = WebPortalClient.ApiVersion;

            // Validation has its own try block so that its failure is reported with a distinct
            // source tag and statistics key. After the null check, every failure is reported
            // through events and returns null.
            try
            {
                session.EnsureValid();
            }
            catch (Exception ex)
            {
                _logger.Warn($"Login failed because session validation failed (UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LoginAccountAsync)} SessionValidationFailed(UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount_TokenValidation");
                ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Login failed.", ex, $"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LoginAccountAsync)}.SessionValidation", userId));
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error, ex));
                return null;
            }

            try
            {
                var accountAdded = false;
                // Read before SetActiveAccount so that ActiveAccountChanged can report the account
                // that was active before this login.
                var lastActiveAccount = _accountRepository.GetActiveAccount(eagerLoading: false);

                // Login needs stored API resources for the current version. Discovery must have
                // stored them first, otherwise the exception below becomes a generic login
                // failure.
                var apiResources = _apiResourcesRepository.Get(WebPortalClient.ApiVersion);
                if (apiResources == null)
                {
                    throw new InvalidOperationException($"Api resources not found for API version {WebPortalClient.ApiVersion}");
                }

                var account = _accountRepository.Get(userId, identityProvider, eagerLoading: true);
                if (account == null)
                {
                    // A missing UserHasRealIdentity counts as true. The new account is only stored
                    // by AddOrUpdate further down.
                    account = new Account(userId, identityProvider, session.UserHasRealIdentity ?? true);
                    accountAdded = true;
                }
                account.Session = session;

                // This runs before any repository write in this method. If the user details
                // request fails, a new account is never stored and the active account stays as it
                // was.
                var userDetailsReply = await GetUserDetailsAsync(apiVersion, session.AccessToken, apiResources.Links);
                if (userDetailsReply.IsSuccess())
                {
                    account.Details = userDetailsReply.Content;
                }
                else
                {
                    _logger.Error($"Get user details request failed (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {userDetailsReply.GetFormattedErrorMessage(true)}");
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LoginAccountAsync)} GetUserDetailsFailed(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount_GetUserDetails");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Login failed.", new FailedRequestException(userDetailsReply.GetFormattedErrorMessage(true)), userDetailsReply.ErrorReportingAdditionalMessage, userId));
                    AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error));
                    return null;
                }

                account.LastLogin = DateTimeOffset.UtcNow;
                account.IsActive = true;
                // The calls below refer to the account by Id, so the account is written first.
                _accountRepository.AddOrUpdate(account, writeRelationships: true);

                _accountRepository.SetActiveAccount(account.Id);
                // There is an active account again, so the remembered logged-out active account is
                // cleared.
                _accountRepository.SetLastLoggedOutActiveAccount(null);
                _accountRepository.SetLastKnownSessionType(account.Id, session.SessionType);

                _logger.Info($"Login succeeded (AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");

                // Ids are compared, not references. No previous active account, for example on the
                // first login or after a logout, counts as a change.
                var activeAccountChanged = lastActiveAccount == null || lastActiveAccount.Id != account.Id;

                // Events are raised in a fixed order: AccountAdded, AccountLoggedIn, then
                // ActiveAccountChanged. Logging in again to the account that is already active
                // raises only AccountLoggedIn.
                if (accountAdded)
                {
                    RaiseAccountAdded(account);
                }

                RaiseAccountLoggedIn(account);

                if (activeAccountChanged)
                {
                    RaiseActiveAccountChanged(oldUserAccount: lastActiveAccount, newUserAccount: account);
                }

                return account;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Login failed (UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid}). {ex}");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LoginAccountAsync)} FailedWithException(UserId={userIdHash}, IdentityProvider={identityProvider}, SessionUUID={sessionUuid})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LoginAccount");
                ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Login failed.", ex, $"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LoginAccountAsync)}", userId));
                AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(userId, identityProvider, sessionUuid, LoginErrorCause.Error, ex));
                return null;
            }
        }

        /// <summary>
        /// Performs an account logout with a specific trigger.
        /// </summary>
        /// <param name="accountId">The account id.</param>
        /// <param name="trigger">The log out trigger.</param>
        /// <param name="sendLogoutRequest">If true, a log out request is sent to the server. Should be false if the access token is no longer valid.</param>
        /// <param name="serverMessage">Optional information why the logout was trigger by the server.</param>
        /// <returns></returns>
        public async Task<Account> LogoutAccountAsync(long accountId, LogoutTrigger trigger, bool sendLogoutRequest = true, string? serverMessage = null)
        {
            _logger.Trace($"{nameof(LogoutAccountAsync)} (AccountId={accountId})");

            var account = _accountRepository.Get(accountId, true);
            if (account == null)
            {
                _logger.Warn($"Account does not exist (AccountId={accountId})");
                return null;
            }
            // An account that is already logged out is returned without events or writes, so
            // repeated logouts are harmless.
            if (!account.IsLoggedIn())
            {
                _logger.Warn($"Account is already logged out (AccountId={accountId})");
                return account;
            }

            // Session termination only adds logging and reporting here; the logout steps below are
            // the same for every trigger.
            if (trigger == LogoutTrigger.SessionTerminated)
            {
                var userIdHash = WebPortalStatistics.HashUserIdForStatistics(account.UserId);

                _logger.Info($"Logging out account due to session termination by server (AccountId={accountId}, UserId={userIdHash})");
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LogoutAccountAsync)} SessionTerminationLogout(AccountId={accountId}, UserId={userIdHash})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.AccountService_LogoutDueToSessionTermination");
            }

            // The server request is skipped when the caller disables it, when there is no session,
            // or when the access token has already expired. A failed request is reported as
            // non-fatal and the local logout still goes on.
            if (sendLogoutRequest && account.HasSession && !account.Session.IsAccessTokenExpired())
            {
                try
                {
                    await _apiClient.LogoutAsync(new LogoutRequest
                    {
                        RefreshToken = account.Session.RefreshToken
                    }, _apiClient.ContextProvider.GetContext(account.Session.Id));
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Failed to send logout request. {ex}");
                    WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LogoutAccount_Request");
                    ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Failed to send request during logout operation.", ex, $"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LogoutAccountAsync)}.Request", account.UserId));
                }
            }

            try
            {
                // These are read before the sessions are deleted and removed, because the event
                // log entry and the event args below still need them.
                var wasActiveAccount = account.IsActive;
                var sessionUuid = account.SessionUuid;
                var sessionType = account.SessionType;

                // The active state is cleared and ActiveAccountChanged is raised before the
                // sessions are deleted. If a later step throws, the account stays inactive.
                if (account.IsActive)
                {
                    account.IsActive = false;
                    // Remembered so that GetActiveAccountOrLastLoggedOutActiveAccount can still
                    // return this account once it is logged out.
                    _accountRepository.SetLastLoggedOutActiveAccount(account);
                    _accountRepository.ClearActiveAccount();

                    RaiseActiveAccountChanged(oldUserAccount: account, newUserAccount: null);
                }

                _sessionRepository.DeleteAccountSessions(account.Id);
                _logRepository.Add(new AccountLoggedOutEvent(_clientId, wasActiveAccount, trigger)
                {
                    UserAccountId = account.Id,
                    UserId = account.UserId,
                    IdentityProvider = account.IdentityProvider,
                    SessionUuid = sessionUuid,
                    SessionType = sessionType,
                    HasRealIdentity = account.HasRealIdentity,
                    ServerMessage = serverMessage
                });

                // The sessions are removed from the in-memory account too, so the returned account
                // reflects the logged-out state.
                account.RemoveAllSessions();
                // No account is passed, so the embedded browser's cookies are cleared no matter
                // which account logs out.
                await _embeddedBrowserService.ClearCookiesAsync();

                AccountLoggedOut?.Invoke(this, new AccountLoggedOutEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, sessionUuid, sessionType, account.HasRealIdentity, wasActiveAccount, trigger, serverMessage));

                return account;
            }
            catch (ObjectDisposedException)
            {
                _logger.Warn($"The logout operation has been aborted since the database has already been disposed (AccountId={account.Id}, UserId={account.UserIdHash})");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Logout failed (AccountId={account.Id}, UserId={account.UserIdHash}). {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorAccountService_LogoutAccount_DBException");
                ClientError?.Invoke(this, new ClientErrorEventArgs(true, "Logout failed.", ex, $"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LogoutAccountAsync)}.Persist", account.UserId));
                AccountLogoutFailed?.Invoke(this, new AccountLogoutFailedEventArgs(account.Id, account.UserId, account.IdentityProvider, ex));
                return null;
            }
        }

        /// <summary>
        /// Sets the last known session type on all accounts if this is not already set.
        /// This is implemented for migration purposes.
        /// </summary>
        public void SetLastKnownSessionTypeForAccounts()
        {
            foreach (var account in _accountRepository.GetAll(eagerLoading: true))
            {
                // Accounts without a loaded session are skipped.
                if (account.HasSession == true)
                {
                    _accountRepository.SetLastKnownSessionType(account.Id, account.Session.SessionType);
                }
            }
        }

        /// <summary>
        /// Performs a logout for all accounts that still have sessions depite the session are expired.
        /// </summary>
        /// <remarks>
        /// This function is required as a migration step for data stores that still hold expired sessions.
        /// </remarks>
        public void LogoutAccountsWithExpiredSessions()
        {
            foreach (var account in _accountRepository.GetAll(eagerLoading: true))
            {
                // This selects accounts that are no longer logged in but still hold a session. No
                // server request is sent, no cookies are cleared, and no AccountLoggedOut or
                // ActiveAccountChanged event is raised; only event log entries are written.
                if (!account.IsLoggedIn() && account.HasSession)
                {
                    var wasActiveAccount = account.IsActive;
                    var userIdHash = account.UserIdHash;
                    var sessionUuid = account.SessionUuid;
                    var sessionType = account.SessionType;

                    try
                    {
                        if (wasActiveAccount)
                        {
                            _accountRepository.SetLastLoggedOutActiveAccount(account);
                        }

                        _sessionRepository.DeleteAccountSessions(account.Id);
                        _logRepository.Add(new AccountLoggedOutEvent(_clientId, wasActiveAccount, LogoutTrigger.ExpiredOrInvalidSession)
                        {
                            UserAccountId = account.Id,
                            UserId = account.UserId,
                            IdentityProvider = account.IdentityProvider,
                            SessionUuid = sessionUuid,
                            SessionType = sessionType,
                            HasRealIdentity = account.HasRealIdentity
                        });

                        // The active account is cleared after its sessions are deleted. The change
                        // is logged directly instead of through RaiseActiveAccountChanged, so
                        // subscribers get no event.
                        if (wasActiveAccount)
                        {
                            _accountRepository.ClearActiveAccount();
                            _logRepository.Add(new ActiveAccountChangedEvent(_clientId)
                            {
                                NewActiveUserAccountId = null,
                                OldActiveUserAccountId = account.Id
                            });
                        }
                    }
                    catch (DataStoreException ex)
                    {
                        _logger.Warn($"Failed to remove expired session (AccountId={account.Id}, UserId={userIdHash}). {ex}");
                        WebPortalStatistics.StatisticsLogUsage($"{nameof(WebPortalClient)}.ErrorAccountService_LogoutAccountsWithExpiredSessions");
                        ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.FailedToRemoveExpiredSession(UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid})");
                        ClientError?.Invoke(this, new ClientErrorEventArgs(false, "Could not refresh session during logout operation.", ex, $"{nameof(WebPortalClient)}.{nameof(AccountService)}.{nameof(LogoutAccountsWithExpiredSessions)}", account.UserId));
                    }
                }
            }
        }

        /// <summary>
        /// Sets an account active.
        /// </summary>
        /// <param name="accountId">The account id.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">When the account does not exist or the account is not logged in.</exception>
        public Account ActivateAccount(long accountId)
        {
            var account = _accountRepository.Get(accountId, true);
            var currentlyActiveAccount = _accountRepository.GetActiveAccount(eagerLoading: false);

            if (account == null)
                throw new InvalidOperationException($"The account doesn't exist (AccountId={accountId})");

            if (!account.IsLoggedIn())
                throw new InvalidOperationException($"The account can not be activated because the user is not logged into the account (AccountId={accountId})");

            _accountRepository.SetActiveAccount(account.Id);
            account.IsActive = true;

            // Activating the account that is already active still writes it to the store but
            // raises no event.
            if (currentlyActiveAccount == null || currentlyActiveAccount.Id != account.Id)
            {
                RaiseActiveAccountChanged(oldUserAccount: currentlyActiveAccount, newUserAccount: account);
            }

            return account;
        }

        /// <summary>
        /// Gets all registered accounts.
        /// </summary>
        /// <param name="eagerLoading">If set to true, the active session is loaded as well.</param>
        /// <returns></returns>
        public IReadOnlyList<Account> GetAll(bool eagerLoading = true)
        {
            return _accountRepository.GetAll(eagerLoading);
        }

        /// <summary>
        /// Gets an account by its account id.
        /// </summary>
        /// <param name="accountId">The account id.</param>
        /// <param name="eagerLoading">If set to true, the active session is loaded as well.</param>
        /// <returns></returns>
        public Account Get(long accountId, bool eagerLoading = true)
        {
            return _accountRepository.Get(accountId, eagerLoading);
        }

        /// <summary>
        /// Gets an account by user id and identity provider.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="identityProvider">The identity provider.</param>
        /// <param name="eagerLoading">If set to true, the active session is loaded as well.</param>
        /// <returns></returns>
        public Account Get(string userId, string identityProvider, bool eagerLoading = true)
        {
            return _accountRepository.Get(userId, identityProvider, eagerLoading);
        }

        /// <summary>
        /// Gets the active account id if any.
        /// </summary>
        /// <param name="accountId">The account id if returned true.</param>
        /// <returns>True if there is any active account.</returns>
        public bool TryGetActiveAccountId(out long? accountId)
        {
            return _accountRepository.TryGetActiveAccountId(out accountId);
        }

        /// <summary>
        /// Gets the active account if set.
        /// </summary>
        /// <param name="account">The account if returned true.</param>
        /// <param name="eagerLoading">If set to true, the active session is loaded as well.</param>
        /// <returns>True if there is any active account.</returns>
        public bool TryGetActiveAccount(out Account account, bool eagerLoading = true)
        {
            return _accountRepository.TryGetActiveAccount(out account, eagerLoading);
        }

        /// <summary>
        /// Gets the active account. If none is available, returns the last active account that is now logged out.
        /// </summary>
        /// <param name="eagerLoading">If set to true, the session is loaded as well.</param>
        /// <returns></returns>
        public Account? GetActiveAccountOrLastLoggedOutActiveAccount(bool eagerLoading = true)
        {
            // Returns null when there is neither an active account nor a remembered logged-out
            // one.
            if (TryGetActiveAccount(out var activeAccount, eagerLoading))
            {
                return activeAccount;
            }

            return _accountRepository.GetLastLoggedOutActiveAccount(eagerLoading);
        }

        /// <summary>
        /// Stores the specified account as last logged out active account.
        /// </summary>
        /// <param name="account">The account to store.</param>
        public void SetLastLoggedOutActiveAccount(Account account)
        {
            _accountRepository.SetLastLoggedOutActiveAccount(account);
        }

        /// <summary>
        /// Each Raise method writes its event log entry before invoking the event. If the write
        /// throws, the event is not raised. Either account may be null.
        /// </summary>
        private void RaiseActiveAccountChanged(IAccount oldUserAccount, IAccount newUserAccount)
        {
            _logRepository.Add(new ActiveAccountChangedEvent(_clientId)
            {
                NewActiveUserAccountId = newUserAccount?.Id,
                OldActiveUserAccountId = oldUserAccount?.Id
            });

            ActiveAccountChanged?.Invoke(this, new ActiveAccountChangedEventArgs(_clientId, oldUserAccount, newUserAccount));
        }

        private void RaiseAccountAdded(Account account)
        {
            _logRepository.Add(new AccountAddedEvent(_clientId)
            {
                UserAccountId = account.Id,
                UserId = account.UserId,
                IdentityProvider = account.IdentityProvider,
                HasRealIdentity = account.HasRealIdentity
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

        private void RaiseAccountLoggedIn(Account account)
        {
            var sessionUuid = account.SessionUuid;
            var sessionType = account.SessionType;

            _logRepository.Add(new AccountLoggedInEvent(_clientId)
            {
                UserAccountId = account.Id,
                UserId = account.UserId,
                IdentityProvider = account.IdentityProvider,
                HasRealIdentity = account.HasRealIdentity,
                SessionUuid = sessionUuid,
                SessionType = sessionType
            });

            AccountLoggedIn?.Invoke(this, new AccountLoggedInEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, sessionUuid, sessionType, account.HasRealIdentity));
        }

        /// <summary>
        /// No stored session is needed: the request context is built from the token and links
        /// passed in.
        /// </summary>
        private async Task<Reply<UserDetails>> GetUserDetailsAsync(ApiVersion apiVersion, string accessToken, ApiLinks links)
        {
            var context = new WebPortalRequestContext(apiVersion, accessToken, links);
            var reply = await _apiClient.GetCurrentUserAsync(context);

            if (reply.IsSuccess())
            {
                // Only the user fields are copied on success; the error fields stay unset.
                return new Reply<UserDetails>(reply.Endpoint, reply.RequestId)
                {
                    StatusCode = reply.StatusCode,
                    Content = new UserDetails
                    {
                        ApiVersion = context.ApiVersion,
                        ExternalUserId = reply.Content.Id,
                        Title = reply.Content.Title,
                        UserType = reply.Content.UserType,
                        FirstName = reply.Content.FirstName,
                        LastName = reply.Content.LastName,
                        EMailAddress = reply.Content.EMailAddress,
                        PreferredLanguage = reply.Content.PreferredLanguage,
                        IsEnabled = reply.Content.IsEnabled
                    },
                };
            }

            //Copy the acutal error into a new response, but keep the content empty
            return new Reply<UserDetails>(reply.Endpoint, reply.RequestId)
            {
                Content = null,
                ErrorMessage = reply.ErrorMessage,
                ErrorReportingAdditionalMessage = reply.ErrorReportingAdditionalMessage,
                Exception = reply.Exception,
                StatusCode = reply.StatusCode
            };
        }
    }
}
