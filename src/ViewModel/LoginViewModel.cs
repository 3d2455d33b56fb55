using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using DentalConfig;
using DentalGUIHelper;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Welnodor.WebPortalClient.ViewModel
	{
	/// <summary>
	/// Provides the actual login page logic.
	/// </summary>
	public sealed class LoginViewModel : ViewModelBase
		{
		readonly WebPortalClient _client;
		readonly DispatcherTimer _retryTimer;
		IWebViewControl _loginDialog;
		bool _isWebView2Visible;
		bool _hasNavigationError;
		string _navigationErrorMessage;
		string _navigationErrorAsString;
		int? _autoRetryTimerCountDown;

		/// <summary>
		/// Creates a new instance of the <see cref="LoginViewModel"/> class.
		/// </summary>
		/// <param name="client">The <see cref="WebPortalClient"/> the view model is created for.</param>
		/// <param name="overrideBrowserConfig">The browser config to override the <see cref="WebPortalClient"/> config default.</param>
		/// <param name="userId">The user id of the user to log in.</param>
		/// <param name="identityProvider">The identity provider to use.</param>
		public LoginViewModel ( WebPortalClient client, BrowserConfig overrideBrowserConfig = null, string userId = null, string identityProvider = null )
			{
			_client = client ?? throw new ArgumentNullException(nameof(client));
			_client.AccountLoggedIn += OnAccountLoggedIn;
			_client.AccountLoginFailed += OnAccountLoginFailed;
			ClientConfig = _client.WebPortalConfig;
			BrowserConfig = overrideBrowserConfig ?? ClientConfig.BrowserConfig;
			UserId = userId;
			IdentityProvider = identityProvider;
			Logger = _client.Logger;
			// The url is built once, after UserId, IdentityProvider and Logger are assigned,
			// because it reads them. Changing those properties later does not change LoginUrl.
			LoginUrl = CreateLoginUrl();
			IsNavigationEnabled = true;
			IsWebView2Visible = true;
			ReloadLoginPageCommand = new RelayCommand(ExecuteReloadLoginPage, CanExecuteReloadLoginPage);
			_retryTimer = new DispatcherTimer
				{
				Interval = TimeSpan.FromSeconds(1)
				};
			_retryTimer.Tick += OnRetryTimerTick;
			}

		/// <summary>
		/// Gets or sets the <see cref="IAccount"/> to return on login.
		/// </summary>
		public IAccount Result { get; set; }

		/// <summary>
		/// The user id of the user to log in.
		/// </summary>
		public string UserId { get; set; }

		/// <summary>
		/// The identity provider to use.
		/// </summary>
		public string IdentityProvider { get; set; }

		/// <summary>
		/// The login page uri.
		/// </summary>
		public Uri LoginUrl { get; }

		/// <summary>
		/// Gets the browser configuration.
		/// </summary>
		public BrowserConfig BrowserConfig { get; }

		/// <summary>
		/// Gets the client configuration.
		/// </summary>
		public IWebPortalConfig ClientConfig { get; }

		/// <summary>
		/// Is navigation currently enabled?
		/// </summary>
		public bool IsNavigationEnabled { get; set; }

		/// <summary>
		/// Should the webview be visible? The property is set/unset in case of a navigation error to the login url.
		/// </summary>
		public bool IsWebView2Visible
			{
			get => _isWebView2Visible;
			set
				{
				if (_isWebView2Visible != value)
					{
					_isWebView2Visible = value;
					RaisePropertyChanged(() => IsWebView2Visible);
					}
				}
			}

		/// <summary>
		/// Was there a navigation error to the login page?
		/// </summary>
		public bool HasNavigationError
			{
			get => _hasNavigationError;
			private set
				{
				if (_hasNavigationError != value)
					{
					_hasNavigationError = value;
					RaisePropertyChanged(() => HasNavigationError);
					}
				}
			}

		/// <summary>
		/// A human readable message explaining the navigation error if any.
		/// </summary>
		public string NavigationErrorMessage
			{
			get => _navigationErrorMessage;
			private set
				{
				if (_navigationErrorMessage != value)
					{
					_navigationErrorMessage = value;
					RaisePropertyChanged(() => NavigationErrorMessage);
					}
				}
			}

		/// <summary>
		/// The angular error returned (for support staff).
		/// </summary>
		public string NavigationErrorAsString
			{
			get => _navigationErrorAsString;
			private set
				{
				if (_navigationErrorAsString != value)
					{
					_navigationErrorAsString = value;
					RaisePropertyChanged(() => NavigationErrorAsString);
					}
				}
			}

		/// <summary>
		/// While a countdown runs this shows the seconds left, such as "Retry (5)". Otherwise it
		/// shows the plain retry text.
		/// </summary>
		public string RetryButtonTitle
			{
			get
				{
				if (_autoRetryTimerCountDown.HasValue)
					return TryTranslateAndFormat("WebPortalBrowserRetryAfter", _autoRetryTimerCountDown, $"Retry ({_autoRetryTimerCountDown})");
				else
					return TryTranslate("WebPortalBrowserRetry", "Retry");
				}
			}

		/// <summary>
		/// Gets the <see cref="ICommand"/>.
		/// </summary>
		public ICommand ReloadLoginPageCommand { get; }

		/// <summary>
		/// Gets the <see cref="ILogger"/> object used.
		/// </summary>
		internal ILogger Logger { get; }

		/// <summary>
		/// Begins navigation to the login page.
		/// </summary>
		public void NavigateToLoginPage ( ) =>
			NavigateTo(LoginUrl);

		/// <summary>
		/// Begins navigation to an arbitrary url.
		/// </summary>
		/// <param name="uri">The <see cref="Uri"/> to navigate to.</param>
		public void NavigateTo ( Uri uri )
			{
			// Calls are ignored while navigation is disabled or before SetDialogView has supplied
			// a control.
			if (!IsNavigationEnabled || _loginDialog == null)
				return;

			// NavigateTo only begins navigation.
			_loginDialog.NavigateTo(uri);
			}

		internal void ResetNavigationError ( )
			{
			NavigationErrorMessage = null;
			NavigationErrorAsString = null;
			HasNavigationError = false;
			IsWebView2Visible = true;
			}

		internal void SetNavigationError ( string uri = null, string errorAsString = null, TimeSpan? autoRetryPeriod = null )
			{
			// An error is shown only when both the uri and the error text are given. Otherwise any
			// current error is cleared.
			if (uri != null && errorAsString != null)
				{
				NavigationErrorMessage = TryTranslateAndFormat("WebPortalBrowserNavigateToFailed", uri, $"Error navigating to {uri}");
				NavigationErrorAsString = errorAsString;
				HasNavigationError = true;
				IsWebView2Visible = false;
				// Fractional seconds are truncated, so a period of 2.9 s counts down from 2. A
				// missing or sub-second period gives 0, which stops the timer and leaves only a
				// manual retry.
				_autoRetryTimerCountDown = autoRetryPeriod.HasValue ? (int)autoRetryPeriod.Value.TotalSeconds : 0;
				if (_autoRetryTimerCountDown > 0)
					_retryTimer.Start();
				else
					_retryTimer.Stop();
				// RetryButtonTitle is derived from the countdown field, which raises no
				// notification of its own, so the change is announced here.
				RaisePropertyChanged("RetryButtonTitle");
				}
			else
				ResetNavigationError();
			}

		internal void SetDialogView (IWebViewControl loginDialog) =>
			_loginDialog = loginDialog;

		internal async void SetLoginResult (LoginResult result)
			{
			Logger.Debug($"LoginViewModel SetLoginResult (Status={result.Status})");
			if (_loginDialog == null)
				return;
			// The handlers are restored in finally so that a throwing SetLoginResultAsync still
			// leaves the view model listening for later logins.
			try
				{
				// just unregister the event handlers while we handle the login result ourselves
				_client.AccountLoggedIn -= OnAccountLoggedIn;
				_client.AccountLoginFailed -= OnAccountLoginFailed;

				Result = await _client.SetLoginResultAsync(result);

				// A Maintenance status leaves DialogResult unset, so the dialog stays open. Any
				// other outcome without a logged-in account closes it as failed.
				if (Result != null && Result.IsLoggedIn())
					_loginDialog.DialogResult = true;
				else if (result.Status != LoginStatus.Maintenance)
					_loginDialog.DialogResult = false;
				}
			finally
				{
				_client.AccountLoggedIn += OnAccountLoggedIn;
				_client.AccountLoginFailed += OnAccountLoginFailed;
				}
			}

		void OnAccountLoggedIn ( object sender, AccountLoggedInEventArgs e )
			{
			// Events carrying this service's own client id are ignored. Only a login completed by
			// a different client closes this dialog.
			if (_loginDialog == null || e.ClientId == WebPortalService.Current.ClientId)
				{
				return;
				}
			// DialogResult is set through the application dispatcher. When there is none, the
			// event has no effect.
			if (Application.Current.Dispatcher != null)
				{
				Application.Current.Dispatcher.BeginInvoke(() =>
				{
					try
						{
						// this means the login occurred in another WebPortalClient and our login dialog was "hijacked"
						Result = _client.GetAccount(e.AccountId);
						_loginDialog.DialogResult = true;
						}
					catch (Exception ex)
						{
						// Failures are only traced and not rethrown, so they do not escape the
						// dispatcher callback.
						Logger.Trace($"Error occurred setting login dialog result. {ex}");
						}
				});
				}
			}

		void OnAccountLoginFailed ( object sender, AccountLoginFailedEventArgs e )
			{
			if (_loginDialog == null)
				return;

			if (Application.Current.Dispatcher != null)
				{
				Application.Current.Dispatcher.BeginInvoke(() =>
				{
					try
						{
						Result = null;
						_loginDialog.DialogResult = false;
						}
					catch (Exception ex)
						{
						Logger.Trace($"Error occurred setting login dialog result. {ex}");
						}
				});
				}
			}

		/// <summary>
		/// Builds the base uri plus a query with clientId, clientVersion, appInfo, apiVersion and
		/// clientTrackingId first, then the configured parameters, then userId and
		/// identityProvider. Only values are escaped, not keys. A configured "lang"="de" is
		/// appended as "&amp;lang=de".
		/// </summary>
		Uri CreateLoginUrl ( )
			{
			Dictionary<string, string> queryParametersDictionary = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> kv in ClientConfig.LoginQueryParameters)
				{
				// Entries with an empty key or an empty value are dropped and logged, not sent as
				// "key=".
				if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
					queryParametersDictionary.Add(kv.Key, kv.Value);
				else if (!string.IsNullOrEmpty(kv.Key) && string.IsNullOrEmpty(kv.Value))
					Logger.Warn("Skipped login query parameter '" + kv.Key + "' due to missing parameter value.");
				else
					Logger.Warn("Invalid login query parameter detected.");
				}

			if (!string.IsNullOrEmpty(UserId))
				{
				// Dictionary.Add throws ArgumentException if a configured parameter already uses
				// the key "userId" or "identityProvider".
				queryParametersDictionary.Add("userId", UserId);
				}
			if (!string.IsNullOrEmpty(IdentityProvider))
				{
				queryParametersDictionary.Add("identityProvider", IdentityProvider);
				}

			MessageEnvelope<WebPortalAppInfo> appInfo = MessageEnvelope.Create(_client.AppInfo);
			string appInfoData = appInfo.JsonifyCompressEncryptAndTransformToBase64(_client.WebPortalConfig.SessionKeyProvider.AppInfoMessageKey);

			string[] queryParameters = new[]
			{
				$"clientId={Uri.EscapeDataString(ClientConfig.ClientId)}",
				$"clientVersion={Uri.EscapeDataString(ClientConfig.ClientVersion)}",
				$"appInfo={Uri.EscapeDataString(appInfoData)}",
				$"apiVersion={WebPortalClient.ApiVersion}",
				$"clientTrackingId={Uri.EscapeDataString(_client.ClientTrackingId.ToString())}"
			}.Concat(queryParametersDictionary.Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")).ToArray();

			return new Uri(ClientConfig.WebPortalBaseUri, $"?{string.Join("&", queryParameters)}");
			}

		/// <summary>
		/// Starts a navigation to the login page.
		/// </summary>
		void ExecuteReloadLoginPage ( object parameter )
			{
			ResetNavigationError();
			// Clearing the countdown makes a still-running timer stop on its next tick instead of
			// counting down.
			_autoRetryTimerCountDown = null;
			NavigateToLoginPage();
			}

		bool CanExecuteReloadLoginPage ( object parameter ) =>
			IsNavigationEnabled;

		void OnRetryTimerTick ( object sender, EventArgs e )
			{
			if (!_autoRetryTimerCountDown.HasValue)
				{
				//we're pausing
				_retryTimer.Stop();
				return;
				}
			_autoRetryTimerCountDown = _autoRetryTimerCountDown - 1;
			// At zero the page reloads through the command. A countdown of 3 reloads on the third
			// tick, about three seconds after the error.
			if (_autoRetryTimerCountDown < 1)
				{
				_retryTimer.Stop();
				ReloadLoginPageCommand.Execute(null);
				}
			else
				RaisePropertyChanged("RetryButtonTitle");
			}

		static string TryTranslate ( string key, string fallback )
			{
			string translation = string.Empty;
			return ConfigBase.Translation.TryTranslate(key, ref translation)
				? translation
				: fallback;
			}

		/// <summary>
		/// The translation is used as a format pattern with one argument. A pattern that
		/// string.Format rejects yields the fallback instead of throwing.
		/// </summary>
		static string TryTranslateAndFormat ( string key, object arg, string fallback )
			{
			string translation = string.Empty;
			if (ConfigBase.Translation.TryTranslate(key, ref translation))
				{
				try
					{
					return string.Format(translation, arg);
					}
				catch
					{
					return fallback;
					}
				}
			return fallback;
			}
		}
	}
