/*
 * View model for a dialog in which the user adds an account through the login window, switches to
 * a stored account, or removes one, and toggles whether account selection is shown at startup. No
 * command can execute until SetDialogView has supplied the view. A chosen account is returned by
 * setting Result and then DialogResult to true. A cancelled login sets Result to null and moves
 * the dialog back on screen.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DentalConfig;
using DentalGUIHelper;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Models;
using GalaSoft.MvvmLight;

namespace Welnodor.WebPortalClient.ViewModel
{
    public class SelectAccountDialogViewModel : ViewModelBase
    {
        #region Private fields

        private readonly WebPortalClient _client;
        private readonly AccountSettingsViewModel _settingsViewModel;
        private IDialogView _dialogView;
        private bool _showSelectAccountOnStartup;

        #endregion

        public SelectAccountDialogViewModel(WebPortalClient client, AccountSettingsViewModel settingsViewModel)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _settingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));

            AddAccountCommand = new RelayCommand(ExecuteAddAccount, CanExecuteAddAccount);
            RemoveAccountCommand = new RelayCommandAsync(ExecuteRemoveAsync, CanExecuteRemove);
            SwitchAccountCommand = new RelayCommand(ExecuteSwitchAccount, CanExecuteSwitchAccount);
            // Both settings are read once here; the permission flag never changes after
            // construction.
            _showSelectAccountOnStartup = ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup;
            AllowUserToModifyShowAccountSelectionOnStartupOption = ConfigBase.ApplicationSettings.PortalClientAllowUserToModifyShowAccountSelectionOnStartupOption;
        }

        public IAccount Result { get; set; }

        public ICommand AddAccountCommand { get; private set; }

        public ICommand RemoveAccountCommand { get; private set; }

        public ICommand SwitchAccountCommand { get; private set; }

        public AccountSettingsViewModel Settings => _settingsViewModel;

        /// <summary>
        /// Only a real change raises PropertyChanged and persists the new value, so setting the
        /// same value twice writes nothing.
        /// </summary>
        public bool ShowSelectAccountOnStartup
        {
            get => _showSelectAccountOnStartup;
            set
            {
                if (_showSelectAccountOnStartup != value)
                {
                    _showSelectAccountOnStartup = value;
                    RaisePropertyChanged();
                    OnShowSelectAccountOnStartupChanged(value);
                }
            }
        }

        public bool AllowUserToModifyShowAccountSelectionOnStartupOption { get; private set; }

        public string DialogHeaderText
        {
            get
            {
                return ConfigBase.Translation.StringFormat(nameof(TranslationKeys.WebPortalSelectAccountWindowHeaderText), _client.WebPortalConfig.ApplicationProductName);
            }
        }

        /// <summary>
        /// Must be called before any command can execute, because every CanExecute check requires a
        /// view.
        /// </summary>
        public void SetDialogView(IDialogView dialogView)
        {
            _dialogView = dialogView;
        }

        private void ExecuteAddAccount(object parameter)
        {
            // The dialog is moved off screen while the login window is open and is re-centered if
            // the login is cancelled.
            _dialogView.MoveOffScreen();

            var windowTitle = ConfigBase.Translation.StringFormat(nameof(TranslationKeys.WebPortalLoginWindowTitle), _client.WebPortalConfig.ApplicationTitle);
            // No user id or identity provider is preset here, unlike the login window opened for a
            // stored account.
            bool userLoggedIn = WebPortalService.Current.ShowLoginWindow(windowTitle, true, null, null);
            if (userLoggedIn)
            {
                Result = _client.GetActiveAccount(eagerLoading: true);
                _dialogView.DialogResult = true;
            }
            else
            {
                Result = null;
                _dialogView.CenterOnScreen();
            }
        }

        private async Task ExecuteRemoveAsync(object parameter)
        {
            // CanExecuteRemove has already required the parameter to be an AccountViewModel.
            var viewModel = parameter as AccountViewModel;
            await _settingsViewModel.RemoveAccountAsync(viewModel.Id);
        }

        private void ExecuteSwitchAccount(object parameter)
        {
            var viewModel = parameter as AccountViewModel;
            // The account is re-read by id, then handled in three cases: already active (accept
            // it), logged in (activate it), or logged out (open the login window preset with its
            // user id and identity provider).
            Account account = _client.GetAccount(viewModel.Id, eagerLoading: true);

            if (account.IsActive)
            {
                Result = account;
                _dialogView.DialogResult = true;
                return;
            }

            if (account.IsLoggedIn())
            {
                // The account is already logged in, just switch it and accept the dialog immediately
                try
                {
                    Result = _client.ActivateAccount(account.Id);
                    _dialogView.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // On an activation error the dialog stays open and Result keeps its previous
                    // value.
                    ErrorReporting.HandleException(ex);
                }
            }
            else
            {
                _dialogView.MoveOffScreen();

                var windowTitle = ConfigBase.Translation.StringFormat(nameof(TranslationKeys.WebPortalLoginWithUserWindowTitle), account.UserId, _client.WebPortalConfig.ApplicationTitle);
                bool userLoggedIn = WebPortalService.Current.ShowLoginWindow(windowTitle, true, account.UserId, account.IdentityProvider);
                if (userLoggedIn)
                {
                    // Re-read by the stored account's id rather than through the active account.
                    Result = _client.GetAccount(account.Id, eagerLoading: true);
                    _dialogView.DialogResult = true;
                }
                else
                {
                    Result = null;
                    _dialogView.CenterOnScreen();
                }
            }
        }

        private void OnShowSelectAccountOnStartupChanged(bool newValue)
        {
            // Updates the in-memory setting and also writes it to the user settings file.
            ConfigBase.ApplicationSettings.PortalClientShowAccountSelectionOnStartup = newValue;
            Utils.WriteUserSettingAsBoolean(_client.WebPortalConfig.ApplicationSettingsProviderName, _client.WebPortalConfig.ApplicationUserSettingsFilePath, _client.WebPortalConfig.ApplicationUserSettingsDirectory, nameof(Properties.Settings.PortalClientShowAccountSelectionOnStartup), newValue);
        }

        private bool CanExecuteAddAccount(object parameter)
        {
            return _dialogView != null;
        }

        private bool CanExecuteRemove(object parameter)
        {
            var viewModel = parameter as AccountViewModel;
            return _dialogView != null && viewModel != null;
        }

        private bool CanExecuteSwitchAccount(object parameter)
        {
            var viewModel = parameter as AccountViewModel;
            return _dialogView != null && viewModel != null;
        }
    }
}
