/*
 * Builds and coordinates a client for a cloud portal and its license server: the constructor wires
 * a local repository, two signed-response API clients, a command dispatcher and a set of account,
 * session, app-info, license and helper services, then subscribes to their events. InitializeAsync
 * discovers API resources, and StartAsync schedules session evaluation and an initial app-info
 * update for a logged-in active account. Service events and cross-client events from an
 * EventListener are checked against local account and license state, logged to error reporting,
 * and re-raised as this client's public events. Account queries and commands are forwarded to
 * AccountService, and every public entry point returns early once disposal has begun. Dispose
 * unsubscribes all handlers before disposing the services and the repository provider.
 */
using DentalConfig;

using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Commands;
using Welnodor.WebPortalClient.Models.Events;
using Welnodor.WebPortalClient.Services;
using Welnodor.WebPortalClient.Services.Handlers;
using Welnodor.WebPortalClient.Services.UI;
using Welnodor.WebPortalClient.Shared.Time;
using Welnodor.WebPortalClient.Time;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using static DentalConfig.ErrorReporting;

namespace Welnodor.WebPortalClient
{
	/// <summary>
	/// Represents a client for connecting to the welnodor my.welnodor cloud service.<br />
	/// <br />
	/// <b>Constructor logic:</b><br />
	/// Creates a new client to interact with the my.welnodor portal.<br />
	/// It is assumed that a my.welnodor base uri is correct and points to a precise my.welnodor environment.<br />
	/// <b>The constructor cannot check that the given endpoints above are correct!</b><br />
	/// <br />
	/// If the my.welnodor environment is not reachable or the endpoints are not correct, the returned instance will not work as expected!<br />
	/// <br />
	/// The instance separates the different kinds of user logins. Every user login is represented by an instance of <see cref="Account"/> class.<br />
	/// You can access the user accounts with the different methods. The most frequently used methods are the following.<br />
	/// <see cref="GetActiveAccount(bool)"/> -&gt; Returns the current active user or null if there is no active user<br />
	/// <see cref="GetAccountList(bool)"/> -&gt; Lists all users of the current client<br />
	/// <br />
	/// <b>Account management</b><br />
	/// A client separates the different kinds of user logins. Every kind of a login represents a <see cref="Account"/> instance.<br />
	/// <b>Adding a new account:</b><br />
	/// You can retrieve a <see cref="Account"/> instance by calling <see cref="GetActiveAccount(bool)"/> method.<br />
	/// If the return value is not null the return value contains the information of the user otherwise there is no logged in user.<br />
	/// If you want just to check if a user is logged in you can call <see cref="Account.IsLoggedIn"/> method to check the login state.<br />
	/// <br />
	/// <b>Remove a user account:</b><br />
	/// You can call <see cref="RemoveAccountAsync"/> to remove a user account from the local account database.<br />
	/// <br />
	/// The account (<see cref="Account"/>) has a <see cref="Account.IsActive"/> property that indicates if the user is the current active user.
	/// </summary>
	public sealed class WebPortalClient : IDisposable
	{
		#region Private Fields

		/// <summary>
		/// Holds the configuration that supplies endpoints, timeouts, header values, key providers
		/// and the license module switch used throughout construction and event handling.
		/// </summary>
		private readonly IWebPortalConfig _config;
		private readonly ILogger _logger;
		private readonly ClientAccessSynchronizer _accessSynchronizer;
		private readonly SQLiteRepositoryProvider _repositoryProvider;
		private readonly CommandDispatcher _commandDispatcher;
		private readonly RefreshSessionHelper _refreshSessionHelper;
		private readonly AccountService _accountService;
		private readonly SessionService _sessionService;
		private readonly AppInfoService _appInfoService;
		private readonly LicenseService _licenseService;
		private readonly CaseOrderService _caseOrderService;
		private readonly CaseOrderValidationService _caseOrderValidationService;
		private readonly TrustedTimeService _trustedTimeService;
		private readonly EventListener _eventListener;
		private readonly CloudOperationsService _cloudOperationsService;
		private readonly ISystemTimeEvaluationService _systemTimeEvaluationService;
		private readonly ApiDiscoveryService _apiDiscoveryService;
		private readonly ISingleSignOnService _singleSignOnService;
		private readonly OneTimeSecretStoreService _oneTimeSecretStoreService;
		private readonly IDialogService _dialogService;
		private readonly IEmbeddedBrowserService _embeddedBrowserService;
		private readonly WebPortalAppInfo _appInfo;
		private readonly WebPortalApiClient _apiClient;
		private readonly LicenseServerApiClient _licenseServerApiClient;
		/// <summary>
		/// Id of the client record stored in the local repository; cross-client events compare
		/// their ClientId with it to tell local changes from changes made by another client
		/// instance.
		/// </summary>
		private readonly long _clientId;
		/// <summary>
		/// True while an app-info update is still owed: set in the constructor, after a failed
		/// network-change update and when another client logs out; cleared after a successful
		/// login, a successful network-change update or a successful update on token refresh.
		/// </summary>
		private bool _initialAppInfoUpdateRequired;
		/// <summary>
		/// Three states: null means not disposed, false means disposal is running, true means
		/// disposal finished; IsDisposedOrDisposing is true for both non-null states.
		/// </summary>
		private bool? _isDisposed = null;
		private bool _isInitialized = false;
		/// <summary>
		/// Set while StartAsync runs so that a second call made during an await returns at once
		/// instead of starting twice.
		/// </summary>
		private bool _isStarting = false;
		private bool _isStarted = false;

		#endregion

		#region Static Public Members

		/// <summary>
		/// Used for the stored client record, for new sessions and for looking up stored API
		/// resources and links.
		/// </summary>
		public static readonly ApiVersion ApiVersion = ApiVersion.V1;

		#endregion

		#region Internal Constructor

		internal WebPortalClient(IWebPortalConfig config, ILogger logger, WebPortalAppInfo appInfo,
			SQLiteRepositoryProvider repositoryProvider)
		{
			// Uses a null-conditional read because config has not been validated yet at this
			// point.
			ErrorReporting.AddSessionEvent($@"WebPortalClient.Constructor.Start(WebPortalBaseUri=""{config?.WebPortalBaseUri}"")");

			// Any exception below disposes the partly built instance and is rethrown; Dispose
			// null-checks every field, so services not yet created are skipped.
			try
			{
				_config = config ?? throw new ArgumentNullException(nameof(config));
				// A null logger is replaced by a logger that ignores output, while config, appInfo
				// and repositoryProvider are required.
				_logger = logger ?? Welnodor.WebPortalClient.Logger.Ignore;
				_appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
				_repositoryProvider = repositoryProvider ?? throw new ArgumentNullException(nameof(repositoryProvider));
				// Must be set before CreateDefaultRequestHeaders runs, because the headers include
				// the tracking id as X-Client-ID.
				ClientTrackingId = GetOrAddClientTrackingId();
				ErrorReporting.AddMetaData("WebPortalClient.X-Client-ID", ClientTrackingId.ToString());
				ErrorReporting.AddMetaData("WebPortalClient.Environment", config.WebPortalEnvironment.ToString());
				var defaultRequestHeaders = CreateDefaultRequestHeaders();
				// Responses of the portal API are checked with the session key provider, while the
				// license server client below uses the license key provider.
				_apiClient = new WebPortalApiClient(logger, config.WebPortalApiClientConfig, new WebPortalRequestContextProvider(_repositoryProvider), ClientTrackingId, defaultRequestHeaders, new ResponseSignaturValidator(_config.SessionKeyProvider));
				var client = new Models.Client(config.ApplicationName, config.ApplicationVersion.ToString(), config.ClientVersion, ApiVersion!);
				// The client record is stored first and _clientId is then read from it, so later
				// services and the event listener all receive the same id.
				_repositoryProvider.ClientRepository.AddOrUpdate(client);
				_clientId = client.Id;
				_accessSynchronizer = new ClientAccessSynchronizer(_config.AccessSynchronizerLegacyWaitHandleTimeout);
				_commandDispatcher = new CommandDispatcher(_config.CommandQueueDisposalTimeout);

				_dialogService = new DialogService();
				IEmbeddedBrowserService embeddedBrowserService = new WebView2EmbeddedBrowserService(_logger, _config);
				_embeddedBrowserService = embeddedBrowserService;

				_apiDiscoveryService = new ApiDiscoveryService(_logger, _config, _repositoryProvider, _apiClient);
				_apiDiscoveryService.ClientError += OnClientError;

				_refreshSessionHelper = new RefreshSessionHelper(_logger, _repositoryProvider, _config, _apiClient);
				// The refresh-session handler is registered on the dispatcher before the services
				// that receive the dispatcher are created.
				_commandDispatcher.RegisterHandler<RefreshSessionCommand, RefreshSessionResult>(new SessionCommandHandler(_logger, _accessSynchronizer, _refreshSessionHelper));

				// Every service below reports errors through ClientError, which OnClientError
				// re-raises as this client's ClientError.
				_accountService = new AccountService(_clientId, _logger, _apiClient, embeddedBrowserService, repositoryProvider);
				_accountService.ClientError += OnClientError;
				_accountService.AccountLoggedIn += OnAccountLoggedIn;
				_accountService.AccountLoginFailed += OnAccountLoginFailed;
				_accountService.ActiveAccountChanged += OnActiveAccountChanged;
				_accountService.AccountLoggedOut += OnAccountLoggedOut;
				_accountService.AccountLogoutFailed += OnAccountLogoutFailed;
				_accountService.AccountAdded += OnAccountAdded;
				_accountService.AccountRemoved += OnAccountRemoved;

				_sessionService = new SessionService(_logger, _config, _repositoryProvider, _commandDispatcher, _accountService);
				_sessionService.ClientError += OnClientError;
				_sessionService.SessionExpired += OnSessionExpired;
				_sessionService.TokenRefreshSucceeded += OnTokenRefreshSucceeded;
				_sessionService.TokenRefreshFailed += OnTokenRefreshFailed;
				_sessionService.LoginSuggested += OnAccountLoginSuggested;

				_singleSignOnService = new SingleSignOnService(_logger, _config, _appInfo, _repositoryProvider, _apiClient, _accountService, _sessionService, ClientTrackingId);
				_singleSignOnService.ClientError += OnClientError;
				_singleSignOnService.AccountLoginFailed += OnAccountLoginFailed;

				_appInfoService = new AppInfoService(_logger, _appInfo, _config, _repositoryProvider, _apiClient, _sessionService);
				_appInfoService.ClientError += OnClientError;
				_appInfoService.AppInfoUpdateAfterNetworkChangeFailed += OnAppInfoUpdateAfterNetworkChangeFailed;
				_appInfoService.AppInfoUpdateAfterNetworkChangeSucceeded += OnAppInfoUpdateAfterNetworkChangeSucceeded;

				_oneTimeSecretStoreService = new OneTimeSecretStoreService(_logger, _apiClient);
				_oneTimeSecretStoreService.ClientError += OnClientError;

				_initialAppInfoUpdateRequired = true;

				// Runs after all account and session services exist, so stored accounts are
				// brought up to date before the event listener and later services read them.
				_accountService.SetLastKnownSessionTypeForAccounts();
				_accountService.LogoutAccountsWithExpiredSessions();

				// The listener reports account changes made by other client instances; the same
				// handlers as for the local AccountService receive them, and they use e.ClientId
				// to tell the two apart.
				_eventListener = new EventListener(client.Id, config, _repositoryProvider);
				_eventListener.ActiveAccountChanged += OnActiveAccountChanged;
				_eventListener.AccountLoggedIn += OnAccountLoggedIn;
				_eventListener.AccountLoggedOut += OnAccountLoggedOut;
				_eventListener.AccountAdded += OnAccountAdded;
				_eventListener.AccountRemoved += OnAccountRemoved;

				_cloudOperationsService = new CloudOperationsService(_logger, _config, _appInfo, _repositoryProvider, _sessionService, _apiClient);
				_cloudOperationsService.ClientError += OnClientError;

				_licenseServerApiClient = new LicenseServerApiClient(
					_logger,
					config.LicenseServerApiClientConfig,
					new LicenseServerRequestContextProvider(_repositoryProvider),
					defaultRequestHeaders,
					new ResponseSignaturValidator(_config.LicenseKeyProvider));

				_trustedTimeService = new TrustedTimeService(_licenseServerApiClient);

				// System time is evaluated against the server time that the trusted time service
				// fetches through the license server client.
				_systemTimeEvaluationService = new SystemTimeEvaluationService(new SystemTimeEvaluation(_trustedTimeService.GetServerTimeAsync));

				// Only when the license module is enabled are the license service, its command
				// handler, the case order services and the listener's license events set up;
				// otherwise those fields stay null, LicenseService returns null and
				// CaseOrderValidationService throws.
				if (_config.IsSoftwareLicenseModuleEnabled)
				{
					_licenseService = new LicenseService(
						_clientId,
						_logger,
						_config,
						_appInfo,
						_licenseServerApiClient,
						_sessionService,
						_dialogService,
						_systemTimeEvaluationService,
						_repositoryProvider,
						_commandDispatcher);
					_licenseService.ClientError += OnClientError;
					_licenseService.LicenseCheckRequired += OnLicenseCheckRequired;
					_licenseService.LicenseTokenUpdated += OnLicenseTokenUpdated;
					_licenseService.ActiveLicenseKeyChanged += OnActiveLicenseKeyChanged;
					// One handler instance serves all five license command types registered below.
					var licenseCommandHandler = new LicenseCommandHandler(
						_clientId,
						_logger,
						_systemTimeEvaluationService,
						_accessSynchronizer,
						_repositoryProvider,
						_config,
						_appInfo,
						_licenseServerApiClient,
						_refreshSessionHelper);
					_commandDispatcher.RegisterHandler<CreateLicenseTokenCommand, CreateLicenseTokenResult>(licenseCommandHandler);
					_commandDispatcher.RegisterHandler<DownloadLicenseTokenCommand, DownloadLicenseTokenResult>(licenseCommandHandler);
					_commandDispatcher.RegisterHandler<RefreshLicenseTokenCommand, RefreshLicenseTokenResult>(licenseCommandHandler);
					_commandDispatcher.RegisterHandler<UpgradeLicenseTokenCommand, UpgradeLicenseTokenResult>(licenseCommandHandler);
					_commandDispatcher.RegisterHandler<CreateDynamicLicenseCommand, CreateDynamicLicenseResult>(licenseCommandHandler);

					_eventListener.ActiveLicenseKeyChanged += OnActiveLicenseKeyChanged;
					_eventListener.LicenseTokenUpdated += OnLicenseTokenUpdated;
					_eventListener.LicenseCheckRequired += OnLicenseCheckRequired;

					// Depends on the license service, which is why it is created only inside this
					// block.
					_caseOrderService = new CaseOrderService(_licenseServerApiClient, _licenseService, _accountService, _sessionService, _config, _logger);
					_caseOrderService.ClientError += OnClientError;
					
					_caseOrderValidationService = new CaseOrderValidationService(_caseOrderService);
				}
			}
			catch (Exception)
			{
				// Cleans up whatever was created before the failure, then rethrows the original
				// exception.
				Dispose();
				throw;
			}

			ErrorReporting.AddSessionEvent($@"WebPortalClient.Constructor.Finish(WebPortalBaseUri=""{config?.WebPortalBaseUri}"")");
		}
		#endregion

		#region Internal Properties

		internal ILogger Logger => _logger;

		#endregion

		#region Public Properties

		public IWebPortalConfig WebPortalConfig => _config;

		/// <summary>
		/// Gets the app info.
		/// </summary>
		public WebPortalAppInfo AppInfo => _appInfo;

		/// <summary>
		/// Gets the client-id of this my.welnodor client to make it possible to support multiple client-instances
		/// of the same application on the same computer.
		/// </summary>
		public long ClientId => _clientId;

		/// <summary>
		/// Gets the client-tracking-id of this my.welnodor client instance used at the my.welnodor cloud service.
		/// </summary>
		public Guid ClientTrackingId
		{
			get;
			private set;
		}

		/// <summary>
		/// Determines whether this instance is disposed or currently is being disposed.
		/// </summary>
		public bool IsDisposedOrDisposing
		{
			// True from the first line of Dispose on, so public methods already return early
			// during disposal.
			get => _isDisposed.HasValue;
		}

		/// <summary>
		/// Determines whether this client has been disposed.
		/// </summary>
		public bool IsDisposed => _isDisposed.HasValue && _isDisposed == true;

		/// <summary>
		/// Determines whether this client has been started successfully.
		/// </summary>
		public bool IsStarted => _isStarted;

		public IOneTimeSecretStoreService OneTimeSecretStore => _oneTimeSecretStoreService;
		public ICloudOperationsService CloudOperations => _cloudOperationsService;
		public ILicenseService LicenseService => _licenseService;
		public ITrustedTimeService TrustedTimeService => _trustedTimeService;
		public ISystemTimeEvaluationService SystemTimeEvaluationService => _systemTimeEvaluationService;
		
		/// <summary>
		/// Throws instead of returning null when the license module is disabled, because the
		/// validation service is created only with the license module.
		/// </summary>
		public ICaseOrderValidationService CaseOrderValidationService =>
			_caseOrderValidationService ?? throw new InvalidOperationException("The CaseOrderValidationService is only available when the software license feature is enabled.");
		
		internal ISingleSignOnService SingleSignOnService => _singleSignOnService;

		#endregion

		#region Public Events

		public event EventHandler<AccountLoggedInEventArgs>? AccountLoggedIn;

		public event EventHandler<AccountLoginFailedEventArgs>? AccountLoginFailed;

		public event EventHandler<AccountLoginSuggestedEventArgs>? AccountLoginSuggested;

		public event EventHandler<AccountLoggedOutEventArgs>? AccountLoggedOut;

		public event EventHandler<AccountLogoutFailedEventArgs>? AccountLogoutFailed;

		public event EventHandler<ActiveAccountChangedEventArgs>? ActiveAccountChanged;

		public event EventHandler<AccountAddedEventArgs>? AccountAdded;

		public event EventHandler<AccountRemovedEventArgs>? AccountRemoved;

		public event EventHandler<ActiveSoftwareLicenseKeyChangedEventArgs>? ActiveLicenseKeyChanged;

		public event EventHandler<SoftwareLicenseCheckRequiredEventArgs>? LicenseCheckRequired;

		public event EventHandler<SoftwareLicenseTokenUpdatedEventArgs>? LicenseTokenUpdated;

		public event EventHandler<ClientErrorEventArgs>? ClientError;

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns false after disposal began and true if an earlier call already succeeded; a
		/// false result from API discovery can be retried by calling again.
		/// </summary>
		public async Task<bool> InitializeAsync()
		{
			if (IsDisposedOrDisposing)
				return false;

			if (_isInitialized)
				return true;

			try
			{
				ErrorReporting.AddSessionEvent($"WebPortalClient.Initializing(X-Client-ID={ClientTrackingId})");
				// The client counts as initialized only when the API resources were updated
				// successfully.
				_isInitialized = await _apiDiscoveryService.UpdateApiResourcesAsync();

				if (_isInitialized)
					ErrorReporting.AddSessionEvent($"WebPortalClient.Initialized(X-Client-ID={ClientTrackingId})");
				else
					ErrorReporting.AddSessionEvent($"WebPortalClient.InitializationFailed(X-Client-ID={ClientTrackingId})");

				return _isInitialized;
			}
			catch (Exception ex)
			{
				_logger.Error($"Error occurred during initialization of my.welnodor client. {ex}");
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCInit");
				ErrorReporting.AddSessionEvent($"WebPortalClient.InitializationFailedWithException(X-Client-ID={ClientTrackingId})");
				// Unlike StartAsync, exceptions are logged and reported to statistics and then
				// rethrown to the caller.
				throw;
			}
		}

		/// <summary>
		/// Returns true without work when the client is disposed or disposing, is already starting,
		/// or has already started; a failed start returns false and raises a critical ClientError
		/// instead of throwing, and it can be retried later.
		/// </summary>
		public async Task<bool> StartAsync()
		{
			if (IsDisposedOrDisposing || _isStarting || _isStarted)
				return true;

			_isStarting = true;

			try
			{
				if (!_isInitialized)
					await InitializeAsync();

				ErrorReporting.AddSessionEvent($"WebPortalClient.Starting(X-Client-ID={ClientTrackingId})");

				var activeAccount = GetActiveAccount(true);
				if (activeAccount?.IsLoggedIn() == true)
				{
					// Session evaluation is scheduled with the configured initial delay in seconds
					// unless it is already running or scheduled.
					if (!_sessionService.IsSessionEvaluationRunningOrScheduledToRun)
						await _sessionService.ScheduleSessionEvaluationAsync(TimeSpan.FromSeconds(_config.SessionTimerInitialDueTime));

					// The initial app-info update uses the shorter initial OAuth timeout and runs
					// only while the update is still owed.
					if (_initialAppInfoUpdateRequired)
						await _appInfoService.UpdateAppInfoAsync(false, "InitialAppInfoUpdate", _config.WebPortalApiClientConfig.InitialOAuthRequestTimeout);
				}

				// Read again because the scheduling and app-info update above may have changed the
				// active account or its session before the start event is logged.
				activeAccount = GetActiveAccount(true);
				if (activeAccount?.IsLoggedIn() == true)
				{
					bool isRefreshTokenInvalid = activeAccount.Session!.IsRefreshTokenInvalid ?? false;
					// The last refresh falls back to the last login and then to
					// DateTimeOffset.MinValue, and is written in an invariant culture format.
					var lastRefresh = activeAccount.Session!.LastRefresh ?? activeAccount.LastLogin ?? DateTimeOffset.MinValue;
					ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.Started(X-Client-ID={ClientTrackingId}, AccountId={activeAccount.Id}, UserId={activeAccount.UserIdHash}, SessionUUID={activeAccount.SessionUuid}, RefreshTokenValid={!isRefreshTokenInvalid}, LastRefresh={lastRefresh.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)})");
				}
				else
					ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.Started(X-Client-ID={ClientTrackingId})");

				_isStarted = true;
			}
			catch (Exception ex)
			{
				_logger.Error($"Error occurred during start of web portal client. {ex}");
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCStart");
				ErrorReporting.AddSessionEvent($"WebPortalClient.StartFailed(X-Client-ID={ClientTrackingId})");
				_isStarted = false;
				RaiseClientError(true, "Error occurred during start of web portal client.", ex, "WebPortalClient.Start");
			}
			finally
			{
				// Reset in every case so that a failed start does not block later calls.
				_isStarting = false;
			}

			return _isStarted;
		}

		/// <summary>
		/// Returns the links stored for ApiVersion; when none are stored, or reading fails, the
		/// links of ApiLinks.Empty are returned, and a failure also raises a critical ClientError.
		/// </summary>
		public ILegalDocumentLinks GetLegalDocumentLinks()
		{
			try
			{
				var apiResources = _repositoryProvider.ApiResourcesRepository.Get(ApiVersion);
				var apiLinks = apiResources?.Links ?? ApiLinks.Empty;
				return apiLinks.LegalDocuments;
			}
			catch (Exception ex)
			{
				_logger.Error($"Error occurred reading legal document links (api resources) from local client database. {ex}");
				ErrorReporting.AddSessionEvent($"WebPortalClient.GetLegalDocumentLinks FailedWithException");
				RaiseClientError(true, "Error occurred reading legal document links from local my.welnodor client database.", ex, "WebPortalClient.GetLegalDocumentLinks FailedWithException");
				return ApiLinks.Empty.LegalDocuments;
			}
		}

		/// <summary>
		/// An InvalidOperationException from the account service is logged and counted in
		/// statistics before it is rethrown; other exceptions pass through unchanged.
		/// </summary>
		public Account? ActivateAccount(long accountId)
		{
			if (IsDisposedOrDisposing)
				return null;

			try
			{
				return _accountService.ActivateAccount(accountId);
			}
			catch (InvalidOperationException)
			{
				_logger.Error($"The given user cannot be set as active user because its session is in an invalid state or already expired. (AccountId={accountId})");
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCSetActiveUser");
				throw;
			}
		}

		/// <summary>
		/// Returns null when disposal began or when the account service reports no active account.
		/// </summary>
		public Account? GetActiveAccount(bool eagerLoading = true)
		{
			if (IsDisposedOrDisposing)
				return null;

			if (_accountService.TryGetActiveAccount(out var account, eagerLoading))
				return account;

			return null;
		}

		/// <summary>
		/// Forwards to the account service, which can also return the account that was active when
		/// it was last logged out.
		/// </summary>
		public Account? GetActiveAccountOrLastLoggedOutActiveAccount(bool eagerLoading = true)
		{
			if (IsDisposedOrDisposing)
				return null;

			return _accountService.GetActiveAccountOrLastLoggedOutActiveAccount(eagerLoading);
		}

		/// <summary>
		/// Arguments are checked before the disposal check, so null arguments throw even after
		/// disposal.
		/// </summary>
		public Account? GetAccount(string userId, string identityProvider, bool eagerLoading = true)
		{
			Verify.EnsureArgumentNotNull(userId, nameof(userId));
			Verify.EnsureArgumentNotNull(identityProvider, nameof(identityProvider));

			if (!IsDisposedOrDisposing)
				return _accountService.Get(userId, identityProvider, eagerLoading);

			return null;
		}

		public Account? GetAccount(long accountId, bool eagerLoading = true)
		{
			if (!IsDisposedOrDisposing)
				return _accountService.Get(accountId, eagerLoading);

			return null;
		}

		/// <summary>
		/// Returns an empty array instead of null once disposal began.
		/// </summary>
		public IReadOnlyList<Account> GetAccountList(bool eagerLoading = true)
		{
			return !IsDisposedOrDisposing ? _accountService.GetAll(eagerLoading) : Array.Empty<Account>();
		}

		public async Task<Account?> LogoutAccountAsync(long accountId)
		{
			if (IsDisposedOrDisposing)
				return null;

			// The logout is tagged as user-triggered.
			return await _accountService.LogoutAccountAsync(accountId, LogoutTrigger.UserLogout, true);
		}

		public async Task RemoveAccountAsync(long accountId)
		{
			if (IsDisposedOrDisposing)
				return;

			await _accountService.RemoveAccountAsync(accountId);
		}

		/// <summary>
		/// Runs once: the null check stops re-entry and repeated calls; removing handlers before
		/// disposing each service keeps services from calling into this client while it is torn
		/// down.
		/// </summary>
		public void Dispose()
		{
			if (!_isDisposed.HasValue)
			{
				// Marks disposal as running so that IsDisposedOrDisposing already turns true for
				// calls made during cleanup.
				_isDisposed = false;
				ErrorReporting.AddSessionEvent($@"WebPortalClientConstructorDisposing(WebPortalBaseUri=""{_config?.WebPortalBaseUri}"")");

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

				if (_oneTimeSecretStoreService != null)
				{
					_oneTimeSecretStoreService.ClientError -= OnClientError;
				}

				if (_licenseService != null)
				{
					_licenseService.ActiveLicenseKeyChanged -= OnActiveLicenseKeyChanged;
					_licenseService.LicenseTokenUpdated -= OnLicenseTokenUpdated;
					_licenseService.LicenseCheckRequired -= OnLicenseCheckRequired;
					_licenseService.ClientError -= OnClientError;
					_licenseService.Dispose();
				}

				if (_eventListener != null)
				{
					_eventListener.ActiveAccountChanged -= OnActiveAccountChanged;
					_eventListener.AccountLoggedIn -= OnAccountLoggedIn;
					_eventListener.AccountLoggedOut -= OnAccountLoggedOut;
					_eventListener.AccountAdded -= OnAccountAdded;
					_eventListener.AccountRemoved -= OnAccountRemoved;
					// These license handlers were only added when the license module is enabled;
					// removing a handler that was never added has no effect in C#.
					_eventListener.LicenseTokenUpdated -= OnLicenseTokenUpdated;
					_eventListener.LicenseCheckRequired -= OnLicenseCheckRequired;
					_eventListener.ActiveLicenseKeyChanged -= OnActiveLicenseKeyChanged;
					_eventListener.Dispose();
				}

				if (_cloudOperationsService != null)
				{
					_cloudOperationsService.ClientError -= OnClientError;
				}

				if (_singleSignOnService != null)
				{
					_singleSignOnService.ClientError -= OnClientError;
					_singleSignOnService.AccountLoginFailed -= OnAccountLoginFailed;
				}

				if (_apiDiscoveryService != null)
				{
					_apiDiscoveryService.ClientError -= OnClientError;
				}

				if (_caseOrderService != null)
					_caseOrderService.ClientError -= OnClientError;

				_systemTimeEvaluationService?.Dispose();
				_commandDispatcher?.Dispose();
				_accessSynchronizer?.Dispose();
				// The repository provider is disposed last because the services above were built
				// on it.
				_repositoryProvider?.Dispose();

				ErrorReporting.AddSessionEvent($@"WebPortalClientConstructorDisposed(WebPortalBaseUri=""{_config?.WebPortalBaseUri}"")");
				// Only now does IsDisposed become true.
				_isDisposed = true;
			}
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Refreshes the active session first, asking for the given remaining token validity, then
		/// reads the active account again; returns null when there is no account, no session or an
		/// expired access token, and on any exception, which is raised as a non-critical
		/// ClientError.
		/// </summary>
		internal async Task<IAuthenticationInfo?> GetAuthenticationInfoAsync(TimeSpan? desiredValidTimeOfTheAuthenticationToken = default)
		{
			try
			{
				await _sessionService.RefreshActiveAccountSessionAsync(CancellationToken.None, desiredValidTimeOfTheAuthenticationToken);
				var account = GetActiveAccount(true);

				if (account == null || !account.HasSession || account.Session.IsAccessTokenExpired())
					return null;

				return new AuthenticationInfo(_appInfo, account, _appInfoService.GetApiResources(ApiVersion)?.Links);
			}
			catch (Exception ex)
			{
				_logger.Warn($"Failed to create authentication info. {ex}");
				RaiseClientError(false, "Failed to create authentication info.", ex, string.Empty);
				return null;
			}
		}

		/// <summary>
		/// Sets the result of an existing login request. If the request was successful (<see cref="LoginResult.Message"/>) the login procedure continues
		/// otherwise (<see cref="LoginResult.Error"/> or set to <see langword="null"/>, <see cref="LoginResult.Message"/> <see langword="null"/>) the login procedure is stopped.
		/// </summary>
		/// <param name="result">The result of the login request.</param>
		internal async Task<Account?> SetLoginResultAsync(LoginResult result)
		{
			// Returns null after disposal began, for Error, Maintenance and unknown statuses, and
			// when the login message cannot be turned into a session.
			if (IsDisposedOrDisposing)
				return null;

			Account? returnValue = null;
			switch (result.Status)
			{
				// Success builds a session from the message; a null message throws inside the try
				// so it takes the same path as any other invalid message.
				case LoginStatus.Success:
					_logger.Trace("Processing login message received from my.welnodor portal");
					Session session;
					try
					{
						LoginMessage? message = result.Message;
						if (message is null)
							throw new ArgumentException("The login message can't be null");
						session = new Session(_config.SessionKeyProvider,
							   message.Username,
							   message.IdentityProvider,
							   ApiVersion,
							   message.SessionUuid,
							   message.AccessToken,
							   message.RefreshToken,
							   message.SessionToken,
							   "my.welnodor",
							   message.UserHasRealIdentity);
					}
					catch (Exception ex)
					{
						_logger.Warn($"Invalid login message received from my.welnodor portal. Error processing login message: {ex}");
						RaiseClientError(true, "The my.welnodor portal reported an invalid login message.", ex, "WebPortalClient.SetLoginResultAsync", loginUserName: result.Message?.Username);
						AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.Error, ex));
						// A broken message raises a critical ClientError and AccountLoginFailed,
						// and never reaches the account service.
						return null;
					}

					returnValue = await _accountService.LoginAccountAsync(session);

					// Only a login that leaves the account logged in clears the pending app-info
					// update flag.
					if (returnValue is not null && returnValue.IsLoggedIn())
						_initialAppInfoUpdateRequired = false;
					break;
				case LoginStatus.Error:
					_logger.Warn($"Invalid login message received from my.welnodor portal. Error processing login message: {result.Exception}");
					RaiseClientError(true, "The my.welnodor portal reported an invalid login message.", result.Exception, result.ErrorReportingAdditionalMessage, loginUserName: result.Message?.Username);
					AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.Error, result.Exception));
					break;
				// Maintenance mode is reported only as a login failure with a maintenance cause
				// and no exception, without a ClientError.
				case LoginStatus.Maintenance:
					_logger.Warn("The my.welnodor is in maintenance mode. A login operation cannot be executed.");
					AccountLoginFailed?.Invoke(this, new AccountLoginFailedEventArgs(LoginErrorCause.MaintenanceMode, null));
					break;
				default:
					break;
			}
			return returnValue;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Reads the tracking id stored through WebPortalStatistics and creates and stores a new
		/// GUID only when none exists, so later clients reuse the stored id.
		/// </summary>
		private Guid GetOrAddClientTrackingId()
		{
			Guid? clientTrackingId = WebPortalStatistics.GetClientTrackingId();
			if (!clientTrackingId.HasValue)
			{
				clientTrackingId = Guid.NewGuid();
				WebPortalStatistics.SetClientTrackingId(clientTrackingId.Value);
			}
			return clientTrackingId.Value;
		}

		/// <summary>
		/// Builds headers shared by both API clients; X-App-Branch is added only for a non-empty
		/// branch, and the start time is written in the round-trip "O" format.
		/// </summary>
		private Dictionary<string, string> CreateDefaultRequestHeaders()
		{
			var headers = new Dictionary<string, string>();

			if (!string.IsNullOrEmpty(_config.ApplicationBranch))
				headers.Add("X-App-Branch", _config.ApplicationBranch!);

			headers.Add("X-App-CID", _config.ApplicationCID.ToString());
			headers.Add("X-App-Name", _config.ApplicationName);
			headers.Add("X-App-Version", _config.ApplicationVersion.ToString());
			headers.Add("X-App-VendorProductName", _config.VendorProductName);
			headers.Add("X-App-VendorProductVersion", _config.VendorProductVersion);
			headers.Add("X-Client-ID", ClientTrackingId.ToString());
			headers.Add("X-Client-Version", _config.ClientVersion);
			headers.Add("X-ErrorReport-StartGuid", ErrorReporting.StartGuid);
			headers.Add("X-ErrorReport-StartTime", ErrorReporting.StartTime.ToString(@"O"));
			return headers;
		}

		/// <summary>
		/// Ensures the reporting message starts with "WebPortalClient", e.g. "Start" becomes
		/// "WebPortalClientStart", "WebPortalClient.Start" stays as is, and null or whitespace
		/// becomes "WebPortalClient".
		/// </summary>
		private void RaiseClientError(bool isCritical, string message, Exception exceptionIfCaught, string errorReportingAdditionalMessage, string loginUserName = "", bool isCloudOperation = false, bool isCloudOperationOutOfQuota = false)
		{
			if (string.IsNullOrWhiteSpace(errorReportingAdditionalMessage))
				errorReportingAdditionalMessage = "";

			if (!errorReportingAdditionalMessage.StartsWith("WebPortalClient"))
				errorReportingAdditionalMessage = "WebPortalClient" + errorReportingAdditionalMessage;

			// Errors are sent to error reporting unless they come from a cloud operation and a
			// ClientError subscriber exists; in that case only the subscriber hears of them.
			if (!isCloudOperation || ClientError == null)
				ErrorReporting.HandleExceptionHiddenButReportAsOnlineServiceError(exceptionIfCaught, errorReportingAdditionalMessage);

			ClientError?.Invoke(this, new ClientErrorEventArgs(isCritical, message, exceptionIfCaught, errorReportingAdditionalMessage, loginUserName, isCloudOperation, isCloudOperationOutOfQuota));
		}

		private void OnClientError(object? sender, ClientErrorEventArgs e)
		{
			// The message of a service already carries the prefix if it starts with
			// "WebPortalClient", so forwarding does not add it twice.
			RaiseClientError(e.IsCritical, e.Message, e.Exception, e.ErrorReportingAdditionalMessage, e.UserId, e.IsCloudOperation, e.IsCloudOperationOutOfQuota);
		}

		/// <summary>
		/// Raised both by the local account service and by the event listener for other clients.
		/// </summary>
		private async void OnAccountLoggedIn(object? sender, AccountLoggedInEventArgs e)
		{
			ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.AccountLoggedIn(AccountId={e.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid})");

			// A login by another client makes any remembered last logged-out active account
			// obsolete, so it is cleared.
			if (e.ClientId != ClientId)
				_accountService.SetLastLoggedOutActiveAccount(null);

			AccountLoggedIn?.Invoke(this, e);

			// Session evaluation is rescheduled with the delay configured for login state changes,
			// after subscribers have been notified.
			await _sessionService.ScheduleSessionEvaluationAsync(TimeSpan.FromSeconds(_config.SessionTimerDueTimeAfterAccountLoginStateChanged));
		}

		private void OnAccountRemoved(object? sender, AccountRemovedEventArgs e)
		{
			AccountRemoved?.Invoke(this, e);
		}

		private void OnAccountAdded(object? sender, AccountAddedEventArgs e)
		{
			AccountAdded?.Invoke(this, e);
		}

		private async void OnAccountLoggedOut(object? sender, AccountLoggedOutEventArgs e)
		{
			ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.AccountLoggedOut(AccountId={e.AccountId}, UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid}, WasActiveAccount={e.WasActiveAccount})");

			// A logout made by another client means this client owes an app-info update again and
			// remembers that account if it was the active one.
			if (e.ClientId != ClientId)
			{
				_initialAppInfoUpdateRequired = true;

				if (e.WasActiveAccount)
				{
					var account = _accountService.Get(e.AccountId, false);
					if (account is not null)
						_accountService.SetLastLoggedOutActiveAccount(account);
				}
			}

			var userIdHash = WebPortalStatistics.HashUserIdForStatistics(e.UserId);

			ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.AccountLoggedOut(AccountId={e.AccountId}, UserId={userIdHash}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid}, WasActiveAccount={e.WasActiveAccount})");
			AccountLoggedOut?.Invoke(this, e);

			await _sessionService.ScheduleSessionEvaluationAsync(TimeSpan.FromSeconds(_config.SessionTimerDueTimeAfterAccountLoginStateChanged));

			// License keys of the logged-out account are removed only with the license module
			// enabled; a failure is reported as a critical ClientError and does not stop the
			// handler.
			if (_config.IsSoftwareLicenseModuleEnabled)
			{
				try
				{
					_licenseService.RemoveLicenseKeysForAccount(e.AccountId);
				}
				catch (Exception exception)
				{
					_logger.Error($"Failed to remove all license keys for logged out account (AccountId={e.AccountId}, UserId={userIdHash}). {exception}");
					RaiseClientError(true, "Failed to remove license keys for logged out account.", exception, $"{nameof(WebPortalClient)}.{nameof(OnAccountLoggedOut)}", loginUserName: e.UserId);
				}
			}
		}

		private void OnAccountLogoutFailed(object? sender, AccountLogoutFailedEventArgs e)
		{
			AccountLogoutFailed?.Invoke(this, e);
		}

		private void OnAccountLoginFailed(object? sender, AccountLoginFailedEventArgs e)
		{
			ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.AccountLoginFailed(UserId={WebPortalStatistics.HashUserIdForStatistics(e.UserId)}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid})");
			AccountLoginFailed?.Invoke(this, e);
		}

		/// <summary>
		/// A change to no active account is not forwarded at all, so subscribers only hear of
		/// changes that name a new active account.
		/// </summary>
		private void OnActiveAccountChanged(object? sender, ActiveAccountChangedEventArgs e)
		{
			if (e.NewActiveAccount is null)
				return;

			// Usage statistics and the session event are written only for an account that is
			// active and logged in.
			if (e.NewActiveAccount is Account account && account.IsActive && account.IsLoggedIn())
			{
				string userIdHash = account.UserIdHash;
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ActiveUser_" + userIdHash);
				var isRefreshTokenInvalid = account.Session!.IsRefreshTokenInvalid ?? false;
				var lastRefresh = account.Session!.LastRefresh ?? account.LastLogin ?? DateTimeOffset.MinValue;
				ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.ActiveAccountChanged(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, RefreshTokenValid={!isRefreshTokenInvalid}, LastRefresh={lastRefresh.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)})");
			}

			ActiveAccountChanged?.Invoke(this, e);
		}

		private void OnAccountLoginSuggested(object? sender, AccountLoginSuggestedEventArgs e)
		{
			var userIdHash = WebPortalStatistics.HashUserIdForStatistics(e.UserId);
			WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginSuggested");
			WebPortalStatistics.StatisticsLogUsage("WebPortalClient.LoginSuggested_" + userIdHash);
			// The expiration date is written in an invariant culture format.
			ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.AccountLoginSuggested(AccountId={e.AccountId}, UserId={userIdHash}, IdentityProvider={e.IdentityProvider}, SessionUUID={e.SessionUuid}, SessionExpirationDate={e.SessionExpirationDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)})");
			AccountLoginSuggested?.Invoke(this, e);
		}

		/// <summary>
		/// A successful update after a network change satisfies the pending initial update.
		/// </summary>
		private void OnAppInfoUpdateAfterNetworkChangeSucceeded(object? sender, EventArgs e)
		{
			_initialAppInfoUpdateRequired = false;
		}

		private void OnAppInfoUpdateAfterNetworkChangeFailed(object? sender, EventArgs e)
		{
			_initialAppInfoUpdateRequired = true;
		}

		/// <summary>
		/// Removes the expired session from the account and from the repository, and treats the
		/// account as logged out if no session is left; a missing account ends the handler.
		/// </summary>
		private void OnSessionExpired(object? sender, SessionExpiredEventArgs e)
		{
			// Kept outside the try so the catch can report the user id, which stays empty if the
			// failure happens before the account is loaded.
			string userId = "";
			try
			{
				var account = _repositoryProvider.AccountRepository.Get(e.AccountId, true);
				if (account is null)
					return;

				userId = account.UserId;

				// Read before RemoveSession so the logged values describe the session being
				// removed.
				var sessionUuid = account.SessionUuid;
				var sessionType = account.SessionType;
				var isActiveAccount = account.IsActive;
				var userIdHash = account.UserIdHash;
				ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.SessionExpired(AccountId={account.Id}, UserId={userIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={sessionUuid}, WasActiveAccount={isActiveAccount})");

				account.RemoveSession(e.SessionId);
				_repositoryProvider.SessionRepository.Delete(e.SessionId);

				// An account that still has another session stays logged in and raises no event.
				if (!account.IsLoggedIn())
				{
					// If the expired account was active, the active account is cleared, the
					// account is remembered as last logged-out active, and an active-account
					// change to null is written to the event log.
					if (isActiveAccount)
					{
						_repositoryProvider.AccountRepository.ClearActiveAccount();
						_repositoryProvider.AccountRepository.SetLastLoggedOutActiveAccount(account);
						_repositoryProvider.EventLogRepository.Add(new ActiveAccountChangedEvent(_clientId) { OldActiveUserAccountId = account.Id, NewActiveUserAccountId = null });
					}
					// The logout is raised locally and also written to the event log with the
					// expired-or-invalid-session trigger.
					AccountLoggedOut?.Invoke(this, new AccountLoggedOutEventArgs(_clientId, account.Id, account.UserId, account.IdentityProvider, sessionUuid, sessionType, account.HasRealIdentity, isActiveAccount, LogoutTrigger.ExpiredOrInvalidSession));
					_repositoryProvider.EventLogRepository.Add(new AccountLoggedOutEvent(_clientId, isActiveAccount, LogoutTrigger.ExpiredOrInvalidSession) { UserAccountId = account.Id, UserId = account.UserId, IdentityProvider = account.IdentityProvider, SessionUuid = sessionUuid, SessionType = sessionType, HasRealIdentity = account.HasRealIdentity });
				}
			}
			catch (Exception ex)
			{
				_logger.Error($"Error occurred handling expired session. {ex}");
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCOnSessionExpired");
				RaiseClientError(true, "Error occurred handling expired session.", ex, $"{nameof(WebPortalClient)}.{nameof(OnSessionExpired)}", userId);

			}
		}

		/// <summary>
		/// Acts only for the active account; while the initial update is still owed, it passes
		/// false for the existing-file check, and a successful update clears the flag.
		/// </summary>
		private async void OnTokenRefreshSucceeded(object? sender, TokenRefreshSucceededEventArgs e)
		{
			// if the application has been launched while an existing session was still valid it's required to load the application info
			if (_accountService.TryGetActiveAccountId(out var activeAccountId) && activeAccountId.HasValue && activeAccountId.Value == e.AccountId)
			{
				bool checkForExistingFileWithAppInfo = !_initialAppInfoUpdateRequired;
				if (await _appInfoService.UpdateAppInfoAsync(checkForExistingFileWithAppInfo, "SessionTokenRefresh", null))
					_initialAppInfoUpdateRequired = false;
			}
		}

		/// <summary>
		/// A refresh request that succeeded but returned a token that failed validation logs the
		/// account out; otherwise an expired session is handled as in OnSessionExpired; other
		/// failures leave the account unchanged.
		/// </summary>
		private async void OnTokenRefreshFailed(object? sender, TokenRefreshFailedEventArgs e)
		{
			string userId = "";
			try
			{
				var account = _repositoryProvider.AccountRepository.Get(e.AccountId, true);
				if (account is null)
					return;

				userId = account.UserId;

				if (e.TokenRefreshRequestSucceeded && !e.TokenValidationSucceeded)
				{
					await _accountService.LogoutAccountAsync(account.Id, LogoutTrigger.ExpiredOrInvalidSession, false, null);
				}
				else if (account.HasSession && account.Session.IsSessionExpired())
				{
					OnSessionExpired(this, new SessionExpiredEventArgs(account.Id, account.Session.Id));
				}
			}
			catch (Exception ex)
			{
				_logger.Error($"Error occurred handling invalid token refresh. {ex}");
				WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorWPCOnTokenRefreshFailed");
				RaiseClientError(true, "Error occurred handling invalid token refresh.", ex, $"{nameof(WebPortalClient)}.{nameof(OnTokenRefreshFailed)}", userId);
			}
		}

		/// <summary>
		/// Ignored when the license module is disabled, a license request operation is running, no
		/// license evaluation is running or scheduled, or the event carries no new key.
		/// </summary>
		private void OnActiveLicenseKeyChanged(object? sender, ActiveSoftwareLicenseKeyChangedEventArgs e)
		{
			if (!_config.IsSoftwareLicenseModuleEnabled)
				return;

			if (_licenseService.IsRequestSoftwareLicenseOperationRunning())
				return;

			if (!_licenseService.IsLicenseEvaluationRunningOrScheduledToRun())
				return;

			if (!e.HasNewActiveLicenseKey)
				return;

			// Applies only to the active account and only when a license context exists for it.
			if (_accountService.TryGetActiveAccountId(out var activeAccountId) && activeAccountId == e.AccountId)
			{
				if (_licenseService.TryGetSoftwareLicenseContext(e.AccountId, out var context))
				{
					var activeLicenseKey = _licenseService.GetActiveLicenseKey(e.AccountId, context);
					var newLicenseKey = _licenseService.GetLicenseKey(e.NewLicenseKeyId!.Value);
					if (newLicenseKey is not null && newLicenseKey.HasToken)
					{
						// Verify local license keys and validated "AccountId"
						if (newLicenseKey.AccountId == activeAccountId && newLicenseKey.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
						{
							// Accepted only if there is no active key yet or the active key is
							// still the one the event replaced, so an event based on older state
							// changes nothing.
							if (activeLicenseKey is null || activeLicenseKey.Id == e.OldLicenseKeyId)
							{
								if (_licenseService.AddOrUpdateActiveLicenseKey(activeAccountId.Value, context, newLicenseKey))
								{
									// A token that should be upgraded for this machine raises
									// LicenseCheckRequired instead of a key change, and the key is
									// not added to the app info.
									if (newLicenseKey.Token.ShouldUpgrade(_appInfo.MachineGuidN))
									{
										LicenseCheckRequired?.Invoke(this, new SoftwareLicenseCheckRequiredEventArgs(ClientId, e.AccountId, newLicenseKey.Key, newLicenseKey.Token.Jwt, newLicenseKey.HasDynamicLicense, newLicenseKey.Token.ValidationResult, SoftwareLicenseCheckRequiredTrigger.TokenUpgradeRequired));
										return;
									}

									_appInfo.AddOrUpdateLicense(newLicenseKey.Key, true);
									// Forwards the key id, key and token JWT read from the local
									// store instead of the values in the event.
									ActiveLicenseKeyChanged?.Invoke(this, new ActiveSoftwareLicenseKeyChangedEventArgs(e.ClientId, e.AccountId, e.OldLicenseKeyId, e.OldLicenseKey, newLicenseKey.Id, newLicenseKey.Key, newLicenseKey.Token.Jwt));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same guard chain as OnActiveLicenseKeyChanged before it compares the event with
		/// the stored active key.
		/// </summary>
		private void OnLicenseTokenUpdated(object? sender, SoftwareLicenseTokenUpdatedEventArgs e)
		{
			if (!_config.IsSoftwareLicenseModuleEnabled)
				return;

			if (_licenseService.IsRequestSoftwareLicenseOperationRunning())
				return;

			if (!_licenseService.IsLicenseEvaluationRunningOrScheduledToRun())
				return;

			if (_accountService.TryGetActiveAccountId(out var activeAccountId) && activeAccountId == e.AccountId)
			{
				if (_licenseService.TryGetSoftwareLicenseContext(e.AccountId, out var context))
				{
					// Verify validity of license key to avoid propagation of outdated tokens
					var licenseKey = _licenseService.GetActiveLicenseKey(e.AccountId, context);
					// Drops the event when there is no active key, the event names a different
					// key, or the key does not apply at the server-corrected time.
					if (licenseKey is null || licenseKey.Key != e.LicenseKey || !licenseKey.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
						return;

					if (licenseKey.Token.ShouldUpgrade(_appInfo.MachineGuidN))
					{
						LicenseCheckRequired?.Invoke(this, new SoftwareLicenseCheckRequiredEventArgs(ClientId, e.AccountId, licenseKey.Key, licenseKey.Token.Jwt, licenseKey.HasDynamicLicense, licenseKey.Token.ValidationResult, SoftwareLicenseCheckRequiredTrigger.TokenUpgradeRequired));
						return;
					}
					// Forwards the token JWT of the local key instead of anything in the event.
					LicenseTokenUpdated?.Invoke(this, new SoftwareLicenseTokenUpdatedEventArgs(e.ClientId, e.AccountId, licenseKey.Key, licenseKey.Token.Jwt, e.TriggeredBy));
				}
			}
		}

		/// <summary>
		/// Forwards the event only when the active account's key is missing, has no token, has an
		/// invalid token or does not apply at the server-corrected time; otherwise the check is not
		/// needed and the event is dropped.
		/// </summary>
		private void OnLicenseCheckRequired(object? sender, SoftwareLicenseCheckRequiredEventArgs e)
		{
			if (!_config.IsSoftwareLicenseModuleEnabled)
				return;

			if (_licenseService.IsRequestSoftwareLicenseOperationRunning())
				return;

			if (!_licenseService.IsLicenseEvaluationRunningOrScheduledToRun())
				return;

			if (_accountService.TryGetActiveAccountId(out var activeAccountId) && activeAccountId == e.AccountId)
			{
				if (_licenseService.TryGetSoftwareLicenseContext(e.AccountId, out var context))
				{
					var licenseKey = _licenseService.GetActiveLicenseKey(e.AccountId, context);
					if (licenseKey is null || !licenseKey.HasToken || !licenseKey.Token.IsValid() || !licenseKey.IsApplicable(context, _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
						LicenseCheckRequired?.Invoke(this, e);
				}
			}
		}
		#endregion
	}
}
