/*
 * Builds and runs a client for a web portal: a SQLite-backed store of clients, accounts and
 * sessions, an API client, and services for sessions, accounts, app info and cloud operations. The
 * constructor creates these in dependency order, subscribes to their events, and disposes whatever
 * was built if any step throws. StartAsync schedules session evaluation and fetches app info when
 * an active, logged-in account exists. Login results, session expiry and token-refresh outcomes
 * arrive through handlers that update the store, add error-reporting session events and re-raise
 * public events. The _initialAppInfoUpdateRequired flag is shared by start, login, logout and
 * token-refresh paths to decide whether and how app info is fetched.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;

using DentalConfig;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Models.Events;
using Welnodor.WebPortalClient.Services;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Owns every service it creates and forwards their account, session and error events through
    /// its own public events; once disposal begins, most account queries and operations return
    /// null, an empty list or nothing.
    /// </summary>
    public sealed class WebPortalClient : IDisposable
    {
        /// <summary>
        /// Recorded on the Client row created in the constructor and used to select API resources
        /// when building authentication info.
        /// </summary>
        public static readonly ApiVersion ApiVersion = ApiVersion.V1;

        private readonly IWebPortalConfig _config;
        private readonly ILogger _logger;




        /// <summary>
        /// Built with the legacy wait-handle timeout from the config and shared with the
        /// SessionHandler.
        /// </summary>
        private readonly ClientAccessSynchronizer _accessSynchronizer;
        private readonly SQLiteRepositoryProvider _repositoryProvider;
        /// <summary>
        /// SessionService receives this dispatcher, and the constructor registers the
        /// SessionHandler on it for RefreshSessionCommand.
        /// </summary>
        private readonly CommandDispatcher _commandDispatcher;
        private readonly SessionHandler _sessionHandler;
        private readonly AccountService _accountService;
        private readonly SessionService _sessionService;
        private readonly AppInfoService _appInfoService;
        /// <summary>
        /// Its account events go to the same handlers as the AccountService events, so subscribers
        /// of this class see one event stream from both sources.
        /// </summary>
        private readonly EventListener _eventListener;
        private readonly CloudOperationsService _cloudOperationsService;

        private readonly WebPortalAppInfo _appInfo;

        private readonly WebPortalApiClient _apiClient;

        /// <summary>
        /// Read from the Client entity right after it is upserted into the ClientRepository; it
        /// tags event-log entries and authentication data for this instance.
        /// </summary>
        private readonly long _clientId;

        /// <summary>
        /// Set to true in the constructor, after a logout from an external app, and after a failed
        /// app-info update following a network change. It is cleared by a successful login, a
        /// successful update after a network change, or a successful update after a token refresh.
        /// StartAsync fetches app info only while it is true, and OnTokenRefreshSucceeded forces
        /// the fetch only while it is false.
        /// </summary>
        private bool _initialAppInfoUpdateRequired;

        /// <summary>
        /// Three states: null means not disposed, false means disposal is in progress, true means
        /// disposal finished.
        /// </summary>
        private bool? _isDisposed;
        /// <summary>
        /// Stops a second StartAsync call from starting again while the first is still awaiting.
        /// </summary>
        private bool _isStarting;
        private bool _isStarted;

        public WebPortalClient(IWebPortalConfig config, ILogger logger, WebPortalAppInfo appInfo)
        {
            // Uses config?. because this runs before the null check below.
            ErrorReporting.AddSessionEvent($"WebPortalClient.Constructor.Start(WebPortalBaseUri=\"{config?.WebPortalBaseUri}\")");
            try
            {
                // Null checks come before Validate so that Validate is never called on a null
                // config.
                _config = config ?? throw new ArgumentNullException(nameof(config));

                // A null logger is replaced by a no-op logger rather than rejected.
                _logger = logger ?? Welnodor.WebPortalClient.Logger.Ignore;

                _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
                _config.Validate();

                // Reuses a tracking id already stored through WebPortalStatistics, so every client
                // instance sharing that storage sends the same X-Client-ID.
                ClientTrackingId = GetOrAddClientTrackingId();
                ErrorReporting.AddMetaData("WebPortalClient.X-Client-ID", ClientTrackingId.ToString());

                // Created before every service because each of them, and the request context
                // provider below, reads from it.
                _repositoryProvider = new SQLiteRepositoryProvider(config.DataStorePath, logger, _config.KeyProvider, config.ResetDatabase);

                _apiClient = new WebPortalApiClient(logger, config.WebPortalApiClientConfig,
                    new WebPortalRequestContextProvider(_repositoryProvider), ClientTrackingId);

                // The Client record holds product name, application and client versions and the
                // API version; after AddOrUpdate its Id identifies this client.
                var client = new Client(config.ApplicationProductName, config.ApplicationVersion, config.ClientVersion, ApiVersion);
                _repositoryProvider.ClientRepository.AddOrUpdate(client);
                _clientId = client.Id;

                _accessSynchronizer = new ClientAccessSynchronizer(_config.AccessSynchronizerLegacyWaitHandleTimeout);

                _commandDispatcher = new CommandDispatcher(_config.CommandQueueDisposalTimeout);

                _sessionService = new SessionService(_logger, _config, _repositoryProvider, _commandDispatcher);
                _sessionService.ClientError += OnClientError;
                _sessionService.SessionExpired += OnSessionExpired;
                _sessionService.TokenRefreshSucceeded += OnTokenRefreshSucceeded;
                _sessionService.TokenRefreshFailed += OnTokenRefreshFailed;
                _sessionService.LoginSuggested += OnAccountLoginSuggested;

                _sessionHandler = new SessionHandler(_logger, _accessSynchronizer, _repositoryProvider, _config, _apiClient);
                // Without this registration, a RefreshSessionCommand sent through the dispatcher
                // would have no handler for the SessionHandler to serve.
                _commandDispatcher.RegisterHandler<RefreshSessionCommand, RefreshSessionResult>(_sessionHandler);

                _accountService = new AccountService(_clientId, _logger, _apiClient, _sessionService, _repositoryProvider);
                _accountService.ClientError += OnClientError;
                _accountService.AccountLoggedIn += OnAccountLoggedIn;
                _accountService.AccountLoginFailed += OnAccountAccountLoginFailed;
                _accountService.ActiveAccountChanged += OnActiveAccountChanged;
                _accountService.AccountLoggedOut += OnAccountLoggedOut;
                _accountService.AccountLogoutFailed += OnAccountLogoutFailed;
                _accountService.LoggingOut += OnLoggingOut;
                _accountService.AccountAdded += OnAccountAdded;
                _accountService.AccountRemoved += OnAccountRemoved;

                _appInfoService = new AppInfoService(_logger, _appInfo, _config, _repositoryProvider, _apiClient, _sessionService);
                _appInfoService.ClientError += OnClientError;
                _appInfoService.AppInfoUpdateAfterNetworkChangeFailed += OnAppInfoUpdateAfterNetworkChangeFailed;
                _appInfoService.AppInfoUpdateAfterNetworkChangeSucceeded += OnAppInfoUpdateAfterNetworkChangeSucceeded;

                // Set before expired sessions are logged out; that logout call raises events into
                // the handlers subscribed above, but no outside code can have subscribed to this
                // class's events yet.
                _initialAppInfoUpdateRequired = true;
                _accountService.LogoutAccountsWithExpiredSessions();

                // Created after the expired-session cleanup, so it is not yet subscribed while
                // that cleanup runs.
                _eventListener = new EventListener(client.Id, config.DataStorePath, _repositoryProvider, _logger);
                _eventListener.ActiveAccountChanged += OnActiveAccountChanged;
                _eventListener.AccountLoggedIn += OnAccountLoggedIn;
                _eventListener.AccountLoggedOut += OnAccountLoggedOut;
                _eventListener.AccountAdded += OnAccountAdded;
                _eventListener.AccountRemoved += OnAccountRemoved;

                _cloudOperationsService = new CloudOperationsService(_logger, _config, _repositoryProvider, _sessionService, _apiClient);
                _cloudOperationsService.ClientError += OnClientError;
            }
            catch (Exception)
            {
                // Dispose null-checks each field, so an instance that failed halfway is torn down.
                // After it runs, _isDisposed is true; the rethrow then keeps the original
                // exception and stack.
                Dispose();

                throw;
            }

            // Reached only when construction succeeded, so a missing Finish event after a Start
            // event marks a failed construction.
            ErrorReporting.AddSessionEvent($"WebPortalClient.Constructor.Finish(WebPortalBaseUri=\"{config?.WebPortalBaseUri}\")");
        }




        /// <summary>
        /// Gets used configuration of <see cref="IWebPortalConfig"/>.
        /// </summary>
        public IWebPortalConfig WebPortalConfig => _config;

        /// <summary>
        /// Gets the used <see cref="WebPortalAppInfo"/>.
        /// </summary>
        public WebPortalAppInfo AppInfo => _appInfo;

        /// <summary>
        /// Gets the id of this client.
        /// </summary>
        public long ClientId => _clientId;

        /// <summary>
        /// An internal, random unique string,
        /// which can only be read, set on once, and is used to connect webrequests to this instance of the webportal client.
        /// Setting, getting and generating of Guid is encapsulated and done by WebPortalClient internally.
        /// </summary>
        public Guid ClientTrackingId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has been disposed or is currently disposing.
        /// </summary>
        public bool IsDisposedOrDisposing => _isDisposed.HasValue;

        /// <summary>
        /// Gets a value indicating whether this instance has been disposed.
        /// </summary>
        public bool IsDisposed => _isDisposed.GetValueOrDefault(false);

        /// <summary>
        /// Gets a value indicating whether this instance is started.
        /// </summary>
        public bool IsStarted => _isStarted;

        /// <summary>
        /// Provides methods to control the web client session.
        /// </summary>
        public ICloudOperationsService CloudOperations => _cloudOperationsService;

        /// <summary>
        /// Occurs when a user account is logged in.
        /// </summary>
        public event EventHandler<AccountLoggedInEventArgs> AccountLoggedIn;

        /// <summary>
        /// Occurs when a login of a user account failed.
        /// </summary>
        public event EventHandler<AccountLoginFailedEventArgs> AccountLoginFailed;

        /// <summary>
        /// Occurs when a login of a user account should be suggested.
        /// </summary>
        /// <remarks>
        /// This happens when a previously logged in user for whom a session still exists, must perform his login again.
        /// This situation only occurs if the local session could not be successfully refreshed against the web portal server,
        /// but is still should be usable localy, since it did not expire at this time.
        /// </remarks>
        public event EventHandler<AccountLoginSuggestedEventArgs> AccountLoginSuggested;

        /// <summary>
        /// Occurs when a user account is logged out.
        /// </summary>
        public event EventHandler<AccountLoggedOutEventArgs> AccountLoggedOut;

        /// <summary>
        /// Occurs when a user logout of a user account failed.
        /// </summary>
        public event EventHandler<AccountLogoutFailedEventArgs> AccountLogoutFailed;

        /// <summary>
        /// Occurs when active account has been changed.
        /// </summary>
        public event EventHandler<ActiveAccountChangedEventArgs> ActiveAccountChanged;

        /// <summary>
        /// Occurs when a user account is added.
        /// </summary>
        public event EventHandler<AccountAddedEventArgs> AccountAdded;

        /// <summary>
        /// Occurs when a user account is removed.
        /// </summary>
        public event EventHandler<AccountRemovedEventArgs> AccountRemoved;

        /// <summary>
        /// Occurs when a error occured.
        /// </summary>
        public event EventHandler<ClientErrorEventArgs> ClientError;

        /// <summary>
        /// Starts this <see cref="WebPortalClient"/> instance.
        /// </summary>
        public async Task StartAsync()
        {
            // Returns silently on a disposed or disposing instance, a start in progress, or a
            // finished start.
            if (IsDisposedOrDisposing || _isStarting || _isStarted)
            {
                return;
            }

            _isStarting = true;
            try
            {
                ErrorReporting.AddSessionEvent($"WebPortalClient.Starting(X-Client-ID={ClientTrackingId})");

                // With no active account, or an active account that is not logged in, start
                // returns early without setting _isStarted, so a later call will try again; the
                // finally block still clears _isStarting.
                Account activeAccount = GetActiveAccount();
                if (activeAccount == null || !activeAccount.IsLoggedIn())
                {
                    return;
                }

                // Skips scheduling when an evaluation is already running or queued, so start does
                // not add a second one; the delay is SessionTimerInitialDueTime seconds.
                if (!_sessionService.IsSessionEvaluationRunningOrScheduledToRun)
                {
                    // Update the session if we previously were disconnected
                    await _sessionService.ScheduleSessionEvaluationAsync(
                        TimeSpan.FromSeconds(_config.SessionTimerInitialDueTime));
                }

                // After a login through SetLoginResultAsync has cleared the flag, this fetch is
                // skipped.
                if (_initialAppInfoUpdateRequired)
                {
                    // Passes false, so the update is not forced, and uses the shorter initial
                    // OAuth request timeout from the API client config.
                    await _appInfoService.UpdateAppInfoAsync(
                        false, _config.WebPortalApiClientConfig.InitialOAuthRequestTimeout);
                }

                // Read again because the session evaluation and app-info update awaited above can
                // change the account's state, and the Started event should describe the state
                // after them.
                activeAccount = GetActiveAccount();
                if (activeAccount != null && activeAccount.IsLoggedIn())
                {
                    // The user id is hashed before logging. LastRefresh falls back to LastLogin,
                    // then to DateTimeOffset.MinValue, so the formatted value is never null.
                    ErrorReporting.AddSessionEvent($"WebPortalClient.Started(X-Client-ID={ClientTrackingId}, AccountId={activeAccount.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(activeAccount.UserId)}, SessionUUID={activeAccount.SessionUuid}, RefreshTokenValid={!activeAccount.Session.IsRefreshTokenInvalid.GetValueOrDefault(false)}, LastRefresh={(activeAccount.Session.LastRefresh ?? (activeAccount.LastLogin ?? DateTimeOffset.MinValue)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)})");
                }
                else
                {
                    ErrorReporting.AddSessionEvent($"WebPortalClient.Started(X-Client-ID={ClientTrackingId})");
                }

                // Reached only when every step succeeded; if anything throws, _isStarted stays
                // false and StartAsync can be called again.
                _isStarted = true;
            }
            catch (Exception e)
            {
                // The exception is logged, counted and reported as a critical client error, but
                // not rethrown, so callers awaiting StartAsync never see it.
                _logger.Error($"Error occurred during start of web portal client. {e}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCStart");
                RaiseClientError(true, "Error occurred during start of web portal client.", e,
                    "WebPortalClient.Start");
            }
            finally
            {
                _isStarting = false;
            }
        }

        /// <summary>
        /// Activates a user account.
        /// </summary>
        /// <param name="accountId">The id of the account to activate.</param>
        /// <returns>A <see cref="Account"/> instance of the activated user account.</returns>
        public Account ActivateAccount(long accountId)
        {
            // Returns null instead of throwing once disposal has begun.
            if (IsDisposedOrDisposing)
            {
                return null;
            }

            try
            {
                return _accountService.ActivateAccount(accountId);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is logged and counted; it is rethrown unchanged,
                // and other exception types pass through with no logging here.
                _logger.Error($"The given user cannot be set as active user because its session is in an invalid state or already expired. (AccountId={accountId})");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCSetActiveUser");
                throw;
            }
        }

        /// <summary>
        /// Gets the account for the current active user.
        /// </summary>
        /// <param name="eagerLoading"><c>true</c>, if related data should be loaded; otherwise <c>false</c>.</param>
        /// <returns>
        /// <para>A <see cref="Account"/> instance containing the information of the active user account.</para>
        /// <para>-or-</para>
        /// <para><c>null</c>, if no user accounts exists or no account has been activated.</para>
        /// </returns>
        public Account GetActiveAccount(bool eagerLoading = true)
        {
            // The disposal check comes first so the account service is not used once teardown has
            // begun; a failed lookup also yields null.
            return IsDisposedOrDisposing || !_accountService.TryGetActiveAccount(out Account activeAccount, eagerLoading)
                ? null
                : activeAccount;
        }

        /// <summary>
        /// Gets the account for a specific user.
        /// </summary>
        /// <param name="userId">The id of the user in the webportal server.</param>
        /// <param name="identityProvider">The identity provider used during authentication of the user.</param>
        /// <param name="eagerLoading"><c>true</c>, if related data should be loaded; otherwise <c>false</c>.</param>
        /// <returns>
        /// <para>A <see cref="Account"/> instance containing the information of the user.</para>
        /// <para>-or-</para>
        /// <para><c>null</c>, if the user was not found</para>
        /// </returns>
        public Account GetAccount(string userId, string identityProvider, bool eagerLoading = true)
        {
            // Argument checks run before the disposal check, so a null userId or identityProvider
            // throws even on a disposed instance.
            Verify.EnsureArgumentNotNull(userId, nameof(userId));
            Verify.EnsureArgumentNotNull(identityProvider, nameof(identityProvider));

            return IsDisposedOrDisposing ? null : _accountService.Get(userId, identityProvider, eagerLoading);
        }

        /// <summary>
        /// Gets the account for a specific user.
        /// </summary>
        /// <param name="accountId">The id of the user account.</param>
        /// <param name="eagerLoading"><c>true</c>, if related data should be loaded; otherwise <c>false</c>.</param>
        /// <returns>
        /// <para>A <see cref="Account"/> instance containing the information of the user.</para>
        /// <para>-or-</para>
        /// <para><c>null</c>, if user was not found.</para>
        /// </returns>
        public Account GetAccount(long accountId, bool eagerLoading = true)
        {
            return IsDisposedOrDisposing ? null : _accountService.Get(accountId, eagerLoading);
        }

        /// <summary>
        /// Gets a collection of all user accounts.
        /// </summary>
        /// <param name="eagerLoading"><c>true</c>, if related data should be loaded; otherwise <c>false</c>.</param>
        /// <returns>
        /// A <see cref="IReadOnlyList{T}"/> of <see cref="Account"/> instances containing the information of the user.
        /// </returns>
        public IReadOnlyList<Account> GetAccountList(bool eagerLoading = true)
        {
            // Returns an empty array rather than null after disposal, so callers can enumerate the
            // result without a null check.
            return IsDisposedOrDisposing ? Array.Empty<Account>() : _accountService.GetAll(eagerLoading);
        }

        /// <summary>
        /// Logs out a user account.
        /// </summary>
        /// <param name="accountId">The id of the user account.</param>
        /// <returns>The cached record of the logged out user.</returns>
        /// <remarks>The active account will be cleared if it was active.</remarks>
        public async Task<Account> LogoutAccountAsync(long accountId)
        {
            // Passes LogoutTrigger.UserLogout, which OnAccountLoggedOut treats differently from
            // UserLogoutFromExternalApp: only the latter sets the app-info flag again.
            return IsDisposedOrDisposing
                ? null
                : await _accountService.LogoutAccountAsync(accountId, LogoutTrigger.UserLogout, true);
        }

        /// <summary>
        /// Removes a user account.
        /// </summary>
        /// <param name="accountId">The id of the user account.</param>
        /// <returns>A task to asynchronously wait for the removed account.</returns>
        /// <remarks>The active account will be cleared if it was active.</remarks>
        public async Task RemoveAccountAsync(long accountId)
        {
            if (IsDisposedOrDisposing)
            {
                return;
            }

            await _accountService.RemoveAccountAsync(accountId);
        }

        /// <summary>
        /// Can run on a partially built instance from the constructor's catch block, which is why
        /// each field is null-checked.
        /// </summary>
        public void Dispose()
        {
            // A second call, or a call made while disposal is already running, returns at once.
            if (_isDisposed.HasValue)
            {
                return;
            }

            // From here on IsDisposedOrDisposing is true while IsDisposed stays false until the
            // final line.
            _isDisposed = false;

            ErrorReporting.AddSessionEvent($"WebPortalClientConstructorDisposing(WebPortalBaseUri=\"{_config?.WebPortalBaseUri}\")");

            // Handlers are detached before each service is disposed, so events raised during
            // teardown do not reach this class's handlers.
            if (_sessionService != null)
            {
                _sessionService.ClientError -= OnClientError;
                _sessionService.SessionExpired -= OnSessionExpired;
                _sessionService.TokenRefreshSucceeded -= OnTokenRefreshSucceeded;
                _sessionService.TokenRefreshFailed -= OnTokenRefreshFailed;
                _sessionService.LoginSuggested -= OnAccountLoginSuggested;
                _sessionService.Dispose();
            }

            if (_appInfoService != null)
            {
                _appInfoService.ClientError -= OnClientError;
                _appInfoService.AppInfoUpdateAfterNetworkChangeFailed -= OnAppInfoUpdateAfterNetworkChangeFailed;
                _appInfoService.AppInfoUpdateAfterNetworkChangeSucceeded -= OnAppInfoUpdateAfterNetworkChangeSucceeded;
                _appInfoService.Dispose();
            }

            if (_eventListener != null)
            {
                _eventListener.ActiveAccountChanged -= OnActiveAccountChanged;
                _eventListener.AccountLoggedIn -= OnAccountLoggedIn;
                _eventListener.AccountLoggedOut -= OnAccountLoggedOut;
                _eventListener.AccountAdded -= OnAccountAdded;
                _eventListener.AccountRemoved -= OnAccountRemoved;
                _eventListener.Dispose();
            }

            if (_cloudOperationsService != null)
            {
                _cloudOperationsService.ClientError -= OnClientError;
            }

            // Dispatcher and synchronizer are disposed after the services above that were given
            // them.
            _commandDispatcher?.Dispose();

            _accessSynchronizer?.Dispose();

            // The repository provider is disposed last, after every service that was built with
            // it.
            _repositoryProvider?.Dispose();

            ErrorReporting.AddSessionEvent($"WebPortalClientConstructorDisposed(WebPortalBaseUri=\"{_config?.WebPortalBaseUri}\")");

            _isDisposed = true;
        }

        /// <summary>
        /// Raised from OnLoggingOut when the AccountService raises its LoggingOut event.
        /// </summary>
        internal event EventHandler<EventArgs> LoggingOut;

        internal ILogger Logger => _logger;

        /// <summary>
        /// Refreshes the active account's session first, then builds the result from the account as
        /// stored after that refresh.
        /// </summary>
        internal async Task<IAuthenticationInfo> GetAuthenticationInfoAsync(TimeSpan? desiredValidTimeOfTheAuthenticationToken = null)
        {
            try
            {
                await _sessionService.RefreshActiveAccountSessionAsync(null, desiredValidTimeOfTheAuthenticationToken);

                Account activeAccount = GetActiveAccount();
                // Returns null when there is no active account, the account has no session, or its
                // access token has expired, even if the refresh call returned without error.
                if (activeAccount == null || !activeAccount.HasSession ||
                    activeAccount.Session.IsAccessTokenExpired())
                {
                    return null;
                }

                // The links come from the API resources for ApiVersion; when GetApiResources
                // returns null, null links are passed on.
                return new AuthenticationInfo(_appInfo, activeAccount, _appInfoService.GetApiResources(ApiVersion)?.Links);
            }
            catch (Exception e)
            {
                // Any failure in the refresh or the build is reported as a non-critical error with
                // an empty additional message, which RaiseClientError turns into the bare prefix,
                // and null is returned.
                _logger.Warn($"Failed to create authentication info. {e}");
                RaiseClientError(false, "Failed to create authentication info.", e, string.Empty);
                return null;
            }
        }

        /// <summary>
        /// Converts a login result from the web portal into a stored account, a reported error, or
        /// a failure event. A status not matched by any case returns null with no event.
        /// </summary>
        internal async Task<Account> SetLoginResultAsync(LoginResult result)
        {
            if (IsDisposedOrDisposing)
            {
                return null;
            }

            Account account = null;
            switch (result.Status)
            {
                case LoginStatus.Success:
                    {
                        _logger.Trace("Processing login message received from web portal");
                        account = await _accountService.LoginAccountAsync(result.Message);
                        // The flag is cleared only when the account ends up logged in. A later
                        // token refresh then forces its app-info update, because
                        // OnTokenRefreshSucceeded forces the update while the flag is false.
                        if (account?.IsLoggedIn() == true)
                        {
                            _initialAppInfoUpdateRequired = false;
                        }
                    }
                    break;
                case LoginStatus.Error:
                    {
                        // An error status is reported as critical and also raised as a failed
                        // login with cause Error, so subscribers of both events are told.
                        _logger.Warn($"Invalid login message received from web portal. Error processing login message: {result.Exception}");
                        RaiseClientError(true, "The web portal reported an invalid login message.",
                            result.Exception, result.ErrorReportingAdditionalMessage);
                        AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(
                            LoginErrorCause.Error, result.Exception));
                    }
                    break;
                case LoginStatus.Maintenance:
                    {
                        // Maintenance mode raises only the failed-login event; no client error is
                        // reported.
                        _logger.Warn("The web portal is in maintenance mode. A login operation cannot be executed.");
                        AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(
                            LoginErrorCause.MaintenanceMode));
                    }
                    break;
            }

            return account;
        }

        /// <summary>
        /// Returns the tracking id stored through WebPortalStatistics, or creates and stores a new
        /// Guid on first use so later instances reuse it.
        /// </summary>
        private Guid GetOrAddClientTrackingId()
        {
            Guid? clientTrackingId = WebPortalStatistics.GetClientTrackingId();
            if (clientTrackingId == null)
            {
                clientTrackingId = Guid.NewGuid();
                WebPortalStatistics.SetClientTrackingId(clientTrackingId.Value);
            }

            return clientTrackingId.Value;
        }

        /// <summary>
        /// Sends the exception to error reporting as a hidden online-service error, then raises
        /// ClientError for subscribers.
        /// </summary>
        private void RaiseClientError(bool isCritical, string message, Exception exceptionIfCaught,
            string errorReportingAdditionalMessage)
        {
            // Null or whitespace becomes the empty string, so the prefix check below never sees
            // null.
            if (string.IsNullOrWhiteSpace(errorReportingAdditionalMessage))
            {
                errorReportingAdditionalMessage = String.Empty;
            }

            // The prefix is added at most once. For example, "" becomes "WebPortalClient",
            // ".Start" becomes "WebPortalClient.Start", and "WebPortalClient.Start" stays as it
            // is.
            if (!errorReportingAdditionalMessage.StartsWith("WebPortalClient"))
            {
                errorReportingAdditionalMessage = "WebPortalClient" + errorReportingAdditionalMessage;
            }

            ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exceptionIfCaught,
                errorReportingAdditionalMessage);
            ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical, message, exceptionIfCaught, ""));
        }

        /// <summary>
        /// Errors from the session, account, app-info and cloud-operations services pass through
        /// the same reporting and prefixing as this class's own errors.
        /// </summary>
        private void OnClientError(object sender, ClientErrorEventArgs e)
        {
            RaiseClientError(e.IsCritical, e.Message, e.Exception, e.ErrorReportingAdditionalMessage);
        }

        /// <summary>
        /// Subscribers are told first; session evaluation is then rescheduled
        /// SessionTimerDueTimeAfterAccountLoginStateChanged seconds ahead so the new login state is
        /// evaluated.
        /// </summary>
        private async void OnAccountLoggedIn(object sender, AccountLoggedInEventArgs e)
        {
            ErrorReporting.AddSessionEvent($"WebPortalClient.AccountLoggedIn(AccountId={e.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid})");
            AccountLoggedIn?.Invoke(this, e);

            // Update the session
            await _sessionService.ScheduleSessionEvaluationAsync(TimeSpan.FromSeconds(
                _config.SessionTimerDueTimeAfterAccountLoginStateChanged));
        }

        private void OnAccountRemoved(object sender, AccountRemovedEventArgs e)
        {
            AccountRemoved?.Invoke(this, e);
        }

        private void OnAccountAdded(object sender, AccountAddedEventArgs e)
        {
            AccountAdded?.Invoke(this, e);
        }

        private async void OnAccountLoggedOut(object sender, AccountLoggedOutEventArgs e)
        {
            // Only a logout made from an external app requires the initial app-info fetch again;
            // other logout triggers leave the flag as it is.
            if (e.Trigger == LogoutTrigger.UserLogoutFromExternalApp)
            {
                _initialAppInfoUpdateRequired = true;
            }

            ErrorReporting.AddSessionEvent($"WebPortalClient.AccountLoggedOut(AccountId={e.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid}, WasActiveAccount={e.WasActiveAccount})");
            AccountLoggedOut?.Invoke(this, e);

            // Update the session
            await _sessionService.ScheduleSessionEvaluationAsync(TimeSpan.FromSeconds(
                _config.SessionTimerDueTimeAfterAccountLoginStateChanged));
        }

        private void OnAccountLogoutFailed(object sender, AccountLogoutFailedEventArgs e)
        {
            AccountLogoutFailed?.Invoke(this, e);
        }

        private void OnAccountAccountLoginFailed(object sender, AccountLoginFailedEventArgs e)
        {
            ErrorReporting.AddSessionEvent($"WebPortalClient.AccountLoginFailed(UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid})");
            AccountLoginFailed?.Invoke(this, e);
        }

        private void OnActiveAccountChanged(object sender, ActiveAccountChangedEventArgs e)
        {
            // Statistics and the session event are recorded only when the new account is active
            // and logged in; the event itself is forwarded in every case, including when
            // NewActiveAccount is null.
            if (e.NewActiveAccount is Account { IsActive: true } account && account.IsLoggedIn())
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ActiveUser_" + WebPortalStatistics.HashUserIdForStatistics(account.UserId));

                ErrorReporting.AddSessionEvent($"WebPortalClient.ActiveAccountChanged(AccountId={account.Id}, UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RefreshTokenValid={!account.Session.IsRefreshTokenInvalid.GetValueOrDefault(false)}, LastRefresh={(account.Session.LastRefresh ?? (account.LastLogin ?? DateTimeOffset.MinValue)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)})");
            }

            ActiveAccountChanged?.Invoke(this, e);
        }

        private void OnAccountLoginSuggested(object sender, AccountLoginSuggestedEventArgs e)
        {
            // Logged twice: once as a total count and once under the hashed user id, so
            // suggestions can be counted overall and per user.
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginSuggested");
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginSuggested_" + WebPortalStatistics.HashUserIdForStatistics(e.UserId));

            ErrorReporting.AddSessionEvent($"WebPortalClient.AccountLoginSuggested(AccountId={e.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid}, SessionExpirationDate={e.SessionExpirationDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)})");
            AccountLoginSuggested?.Invoke(this, e);
        }

        private void OnLoggingOut(object sender, EventArgs e)
        {
            LoggingOut?.Invoke(this, e);
        }

        /// <summary>
        /// A successful refresh after a network change counts as the initial fetch, so StartAsync
        /// no longer repeats it.
        /// </summary>
        private void OnAppInfoUpdateAfterNetworkChangeSucceeded(object sender, EventArgs e)
        {
            _initialAppInfoUpdateRequired = false;
        }

        /// <summary>
        /// A failed refresh after a network change makes the next StartAsync fetch app info again.
        /// </summary>
        private void OnAppInfoUpdateAfterNetworkChangeFailed(object sender, EventArgs e)
        {
            _initialAppInfoUpdateRequired = true;
        }

        /// <summary>
        /// Removes the expired session from the account and the store. If the account is then no
        /// longer logged in, it clears the active account when needed, tells the user, raises
        /// AccountLoggedOut, and writes event-log entries for other listeners.
        /// </summary>
        private void OnSessionExpired(object sender, SessionExpiredEventArgs e)
        {
            try
            {
                // Loaded with related data so the session list and login state can be checked
                // after removal; an account that no longer exists is ignored.
                Account account = _repositoryProvider.AccountRepository.Get(e.AccountId, true);
                if (account == null)
                {
                    return;
                }

                // Read before the session is removed, so the event-log entries and
                // AccountLoggedOut describe the account as it was when its session expired.
                string sessionUuid = account.SessionUuid;
                bool wasActiveAccount = account.IsActive;

                ErrorReporting.AddSessionEvent($"WebPortalClient.SessionExpired(UserId={WebPortalStatistics.HashUserIdForStatistics(account.UserId)}, IdentityProvider={account.IdentityProvider}, SessionUUID={sessionUuid}, WasActiveAccount={wasActiveAccount})");
                account.RemoveSession(e.SessionId);
                _repositoryProvider.SessionRepository.Delete(e.SessionId);

                // An account that still has another valid session stays logged in, and nothing
                // further happens.
                if (!account.IsLoggedIn())
                {
                    if (wasActiveAccount)
                    {
                        // Uses the message that includes the support email only when one is
                        // configured; both messages include the portal base URI.
                        if (!string.IsNullOrWhiteSpace(ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress))
                        {
                            ExoMessageBox.Show(
                                ConfigBase.Translation.StringFormat("WebPortalExpiredSessionMessageWithEmail", WebPortalConfig.WebPortalBaseUri.ToString(), ConfigBase.ApplicationSettings.PortalClientSupportEmailAddress),
                                ConfigBase.Translation["WebPortalExpiredSessionTitle"],
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }
                        else
                        {
                            ExoMessageBox.Show(ConfigBase.Translation.StringFormat("WebPortalExpiredSessionMessage", WebPortalConfig.WebPortalBaseUri.ToString()),
                                ConfigBase.Translation["WebPortalExpiredSessionTitle"],
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }


                        // The active account is cleared in the store and recorded as an event-log
                        // change to no active account, with the old id kept as
                        // OldActiveUserAccountId.
                        _repositoryProvider.AccountRepository.ClearActiveAccount();

                        _repositoryProvider.EventLogRepository.Add(new ActiveAccountChangedEvent(_clientId)
                        {
                            OldActiveUserAccountId = account.Id,
                            NewActiveUserAccountId = null
                        });
                    }

                    // Raised directly on this class's event rather than through
                    // OnAccountLoggedOut, so that handler's flag update and session rescheduling
                    // do not run on this path.
                    AccountLoggedOut?.Invoke(this, new AccountLoggedOutEventArgs(
                        _clientId, account.Id, account.UserId, account.IdentityProvider, sessionUuid, account.HasRealIdentity,
                        wasActiveAccount, LogoutTrigger.ExpiredOrInvalidSession));
                    // Stored with trigger ExpiredOrInvalidSession and the same fields as the
                    // raised event.
                    _repositoryProvider.EventLogRepository.Add(new AccountLoggedOutEvent(_clientId, wasActiveAccount, LogoutTrigger.ExpiredOrInvalidSession)
                    {
                        UserAccountId = account.Id,
                        UserId = account.UserId,
                        IdentityProvider = account.IdentityProvider,
                        SessionUuid = sessionUuid,
                        HasRealIdentity = account.HasRealIdentity
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while handling expiry is logged, counted and reported as critical;
                // it is not rethrown to the session service.
                _logger.Error($"Error occurred handling expired session. {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCOnSessionExpired");
                RaiseClientError(true, "Error occurred handling expired session.", ex,
                    "WebPortalClient.OnSessionExpired");
            }
        }

        /// <summary>
        /// Acts only when the refreshed account is the active one. The update is forced only when
        /// the initial fetch has already happened. For example, after a login the flag is false, so
        /// forceUpdate is true; after an external logout the flag is true, so the update is not
        /// forced. A successful update clears the flag.
        /// </summary>
        private async void OnTokenRefreshSucceeded(object sender, TokenRefreshSucceededEventArgs e)
        {
            if (_accountService.TryGetActiveAccountId(out long? activeUserAccountId) && activeUserAccountId != null)
            {
                if (activeUserAccountId.Value == e.AccountId)
                {
                    bool forceUpdate = !_initialAppInfoUpdateRequired;
                    if (await _appInfoService.UpdateAppInfoAsync(forceUpdate))
                    {
                        _initialAppInfoUpdateRequired = false;
                    }
                }
            }
        }

        /// <summary>
        /// Logs out an account whose token refresh reached the server but whose returned token
        /// failed validation.
        /// </summary>
        private async void OnTokenRefreshFailed(object sender, TokenRefreshFailedEventArgs e)
        {
            try
            {
                Account account = _repositoryProvider.AccountRepository.Get(e.AccountId, true);
                if (account == null)
                {
                    return;
                }

                // If the refresh request itself failed, for example because the network was
                // unreachable, the account stays logged in; only a completed request with a failed
                // validation triggers the logout.
                if (e.TokenRefreshRequestSucceeded && !e.TokenValidationSucceeded)
                {
                    if (account.IsActive)
                    {
                        // Passes false as the third argument, where a user-requested logout
                        // through LogoutAccountAsync passes true, and uses the trigger
                        // ExpiredOrInvalidSession.
                        await _accountService.LogoutAccountAsync(account.Id, LogoutTrigger.ExpiredOrInvalidSession, false);
                    }
                    else
                    {
                        await _accountService.LogoutAccountAsync(account.Id, LogoutTrigger.ExpiredOrInvalidSession, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from loading or logging out are logged, counted and reported as critical,
                // and not rethrown from this async void handler.
                _logger.Error($"Error occurred handling invalid token refresh. {ex}");
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCOnTokenRefreshFailed");
                RaiseClientError(true, "Error occurred handling invalid token refresh.", ex,
                    "WebPortalClient.OnTokenRefreshFailed");
            }
        }

    }
}
