/*
 * Backs a dialog where the user picks, adds, removes or switches web portal accounts, setting
 * Result and closing the dialog through the view once an account is chosen. Adding an account, or
 * switching to one that is not logged in, runs WebPortalService.Current.LoginUserAsync while the
 * dialog is moved off screen. Removal is delegated to the shared AccountSettingsViewModel.
 * SetDialogView must be called first, because all three CanExecute checks require a view. The
 * startup-selection option is read from application settings in the constructor and written back
 * whenever it changes.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using DentalConfig;
using DentalGUIHelper;
using GalaSoft.MvvmLight;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Welnodor.WebPortalClient.ViewModel
	{
	/// <summary>
	/// Provides the select account dialog view model.
	/// </summary>
	public class SelectAccountDialogViewModel : ViewModelBase
		{
		readonly WebPortalClient _client;
		readonly AccountSettingsViewModel _settingsViewModel;

		ISelectAccountDialogView _dialogView;
		bool _showSelectAccountOnStartup;

		/// <summary>
		/// Creates a new instance of the <see cref="SelectAccountDialogViewModel"/> class.
		/// </summary>
		/// <param name="client">The <see cref="WebPortalClient"/>.</param>
		/// <param name="settingsViewModel">The <see cref="AccountSettingsViewModel"/>.</param>
		public SelectAccountDialogViewModel ( WebPortalClient client, AccountSettingsViewModel settingsViewModel )
			{
			_client = client ?? throw new ArgumentNullException(nameof(client));
			_settingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
			AddAccountCommand = new RelayCommandAsync(ExecuteAddAccountAsync, CanExecuteAddAccount);
			RemoveAccountCommand = new RelayCommandAsync(ExecuteRemoveAsync, CanExecuteRemove);
			SwitchAccountCommand = new RelayCommandAsync(ExecuteSwitchAccountAsync, CanExecuteSwitchAccount);
			// The field is assigned directly, not through the property, so construction does not
			// trigger OnShowSelectAccountOnStartupChanged and nothing is written back to the
			// settings file.
			_showSelectAccountOnStartup = ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup;
			AllowUserToModifyShowAccountSelectionOnStartupOption = ConfigBase.ApplicationSettings.PortalClientAllowUserToModifyShowAccountSelectionOnStartupOption;
			}

		/// <summary>
		/// Gets or sets the <see cref="IAccount"/> to return on login.
		/// </summary>
		public IAccount Result { get; set; }

		/// <summary>
		/// Gets the <see cref="ICommand"/>.
		/// </summary>
		public ICommand AddAccountCommand { get; private set; }

		/// <summary>
		/// Gets the <see cref="ICommand"/>.
		/// </summary>
		public ICommand RemoveAccountCommand { get; private set; }

		/// <summary>
		/// Gets the <see cref="ICommand"/>.
		/// </summary>
		public ICommand SwitchAccountCommand { get; private set; }

		/// <summary>
		/// Gets a reference to the <see cref="AccountSettingsViewModel"/>.
		/// </summary>
		public AccountSettingsViewModel Settings { get { return _settingsViewModel; } }

		public bool ShowSelectAccountOnStartup
			{
			get { return _showSelectAccountOnStartup; }
			set
				{
				// Only a real change raises PropertyChanged and persists the setting, so a binding
				// that sets the same value again writes nothing.
				if (_showSelectAccountOnStartup != value)
					{
					_showSelectAccountOnStartup = value;
					RaisePropertyChanged("ShowSelectAccountOnStartup");
					OnShowSelectAccountOnStartupChanged(value);
					}
				}
			}

		public bool AllowUserToModifyShowAccountSelectionOnStartupOption { get; private set; }

		public string DialogHeaderText => ConfigBase.Translation.StringFormat("WebPortalSelectAccountWindowHeaderText", _client.WebPortalConfig.VendorProductName);

		/// <summary>
		/// Sets the <see cref="ISelectAccountDialogView"/> to the <see cref="SelectAccountDialogViewModel"/>.
		/// </summary>
		/// <param name="dialogView"></param>
		public void SetDialogView ( ISelectAccountDialogView dialogView )
			{
			_dialogView = dialogView;
			}

		async Task ExecuteAddAccountAsync ( object parameter )
			{
			// The dialog stays open but off screen while the login window runs. On failure it is
			// centered again so the user can choose another option.
			_dialogView.MoveOffScreen();
			var loginOptions = LoginOptions.Default(options =>
			{
				options.ForceShowLoginWindowEvenIfLoggedIn = true;
				options.IdentityProvider = ConfigBase.ApplicationSettings.PortalClientEnforceIdentityProvider;
				});

			loginOptions.SkipLock = true;
			if (await WebPortalService.Current.LoginUserAsync(loginOptions))
				{
				// After a successful login, the client's currently active account becomes the
				// dialog result.
				Result = _client.GetActiveAccount();
				_dialogView.DialogResult = true;
				}
			else
				{
				Result = null;
				_dialogView.CenterOnScreen();
				}
			}

		async Task ExecuteRemoveAsync ( object parameter )
			{
			// The parameter is expected to be an AccountViewModel. CanExecuteRemove returns false
			// when the cast yields null.
			var vm = parameter as AccountViewModel;
			// "Remove" button is available also when the account currently is displayed as not logged in.
			await _settingsViewModel.RemoveAccountAsync(vm.Id);
			}

		async Task ExecuteSwitchAccountAsync ( object parameter )
			{
			var vm = parameter as AccountViewModel;
			// There are three cases. An already active account is returned as is. A logged-in but
			// inactive account is activated. Any other account goes through a fresh login
			// prefilled with its stored UserId and IdentityProvider.
			var account = _client.GetAccount(vm.Id);
			if (account.IsActive)
				{
				Result = account;
				_dialogView.DialogResult = true;
				}
			else if (account.IsLoggedIn())
				{
				try
					{
					Result = _client.ActivateAccount(account.Id);
					_dialogView.DialogResult = true;
					}
				catch (Exception ex)
					{
					// If activation throws, the error is reported and the dialog stays open with
					// Result unchanged.
					ErrorReporting.HandleException(ex);
					}
				}
			else
				{
				_dialogView.MoveOffScreen();
				var loginOptions = LoginOptions.Default(options =>
				{
					options.UserId = account.UserId;
					options.IdentityProvider = account.IdentityProvider;
					});
				loginOptions.SkipLock = true;
				if (await WebPortalService.Current.LoginUserAsync(loginOptions))
					{
					// Result is fetched again by Id after the login, instead of reusing the
					// account object read before it.
					Result = _client.GetAccount(account.Id);
					_dialogView.DialogResult = true;
					}
				else
					{
					Result = null;
					_dialogView.CenterOnScreen();
					}
				}
			}

		void OnShowSelectAccountOnStartupChanged ( bool newValue )
			{
			ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup = newValue;
			// The new value is set in the in-memory ConfigBase settings and also written to the
			// user settings file, so both the running application and later starts see it.
			Utils.WriteUserSettingAsBoolean(_client.WebPortalConfig.ApplicationSettingsProviderName, _client.WebPortalConfig.ApplicationUserSettingsFilePath, _client.WebPortalConfig.ApplicationUserSettingsDirectory, "PortalClientShowAccountSelectionOnStartup", newValue);
			}

		bool CanExecuteAddAccount ( object parameter ) =>
			_dialogView != null;

		bool CanExecuteRemove ( object parameter )
			{
			var vm = parameter as AccountViewModel;
			return _dialogView != null && vm != null;
			}

		/// <summary>
		/// Switching has the same preconditions as removal: a view must be set and the parameter
		/// must be an AccountViewModel.
		/// </summary>
		bool CanExecuteSwitchAccount ( object parameter )
			{
			var vm = parameter as AccountViewModel;
			return _dialogView != null && vm != null;
			}
		}
	}
