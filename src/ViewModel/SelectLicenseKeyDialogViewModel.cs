/*
 * Backs a dialog where the user either picks one of the account's license keys or activates a new
 * key typed as a string. LoadAsync fills LicenseKeys from a supplied list or by fetching from the
 * license service, preselects the item whose Key matches the service's active key, and shows tab 0
 * when keys exist or tab 1 when there are none. The two commands end the dialog by setting a
 * result on the shared TaskCompletionSource: a selected key, a login-required flag, or an
 * exception with a tag message. Recoverable failures instead show a snackbar error and leave the
 * dialog open. Because results go through TrySetResult, only the first completion counts and later
 * ones are ignored. The key list stays empty until LoadAsync has run.
 */
using DentalConfig;
using DentalGUIHelper;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Services;
using Welnodor.WebPortalClient.Services.UI;
using Welnodor.WebPortalClient.Time;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Welnodor.WebPortalClient.ViewModel
{
    public class SelectLicenseKeyDialogViewModel : ViewModelBase
    {
        private readonly ILicenseService _licenseService;
        private readonly ISystemTimeEvaluationService _systemTimeEvaluationService;
        private readonly SoftwareLicenseContext _licenseContext;
        private readonly Account _account;
        /// <summary>
        /// Supplied by the caller and completed only through TrySetResult, so once one path has set
        /// a result every later attempt is silently dropped.
        /// </summary>
        private readonly TaskCompletionSource<SelectLicenseKeyDialogResult> _dialogCompletionSource;
        /// <summary>
        /// Backing store for LicenseKeys. LoadAsync clears and refills it, and a successful
        /// activation appends to it.
        /// </summary>
        private readonly ObservableCollection<LicenseKeyViewModel> _licenseKeys;
        private LicenseKeyViewModel _selectedLicenseKey;
        /// <summary>
        /// Tab 0 shows the available keys and tab 1 shows the activation input, as set by
        /// EnableAvailableLicenseKeysTab and EnableActivateLicenseKeysTab.
        /// </summary>
        private int _selectedTabIndex;
        private string _licenseKeyToActivate;
        private bool _isFetchingLicenseKeysInProgress;
        private bool _isLicenseKeyActivationInProgress;

        /// <summary>
        /// Every dependency is required; any null argument throws ArgumentNullException before the
        /// collection or the commands are created.
        /// </summary>
        public SelectLicenseKeyDialogViewModel(
            ILicenseService licenseService,
            ISystemTimeEvaluationService systemTimeEvaluationService,
            ISnackbarService snackbarService,
            SoftwareLicenseContext context,
            Account account,
            TaskCompletionSource<SelectLicenseKeyDialogResult> dialogCompletionSource)
        {
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _systemTimeEvaluationService = systemTimeEvaluationService ?? throw new ArgumentNullException(nameof(systemTimeEvaluationService));
            _licenseContext = context ?? throw new ArgumentNullException(nameof(context));
            _account = account ?? throw new ArgumentNullException(nameof(account));
            _dialogCompletionSource = dialogCompletionSource ?? throw new ArgumentNullException(nameof(dialogCompletionSource));
            SnackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
            _licenseKeys = new ObservableCollection<LicenseKeyViewModel>();
            // Each command pairs an async execute method with a can-execute predicate. Select
            // needs a highlighted key, and activate needs non-empty text with no activation
            // already running.
            SelectLicenseKeyCommand = new RelayCommandAsync(SelectLicenseKeyAsync, CanSelectLicenseKey);
            ActivateLicenseKeyCommand = new RelayCommandAsync(ActivateLicenseKeyAsync, CanActivateLicenseKey);
        }

        public ICommand SelectLicenseKeyCommand { get; }

        public ICommand ActivateLicenseKeyCommand { get; }

        public ISnackbarService SnackbarService { get; }

        public int SelectedTabIndex
        {
            get => this._selectedTabIndex;
            set
            {
                // An assignment of the same value is ignored, so no PropertyChanged is raised.
                // Every setter below follows the same check-then-notify pattern.
                if (this._selectedTabIndex != value)
                {
                    this._selectedTabIndex = value;
                    this.RaisePropertyChanged(nameof(SelectedTabIndex));
                }
            }
        }

        /// <summary>
        /// Bound text of the key to activate; ActivateLicenseKeyAsync resets it to "" after a
        /// successful activation.
        /// </summary>
        public string LicenseKeyToActivate
        {
            get => this._licenseKeyToActivate;
            set
            {
                if (this._licenseKeyToActivate != value)
                {
                    this._licenseKeyToActivate = value;
                    this.RaisePropertyChanged(nameof(LicenseKeyToActivate));
                }
            }
        }

        /// <summary>
        /// True only while LoadAsync is fetching keys from the service. It is cleared in
        /// LoadAsync's finally block.
        /// </summary>
        public bool IsFetchingLicenseKeysInProgress
        {
            get => this._isFetchingLicenseKeysInProgress;
            private set
            {
                if (this._isFetchingLicenseKeysInProgress != value)
                {
                    this._isFetchingLicenseKeysInProgress = value;
                    this.RaisePropertyChanged(nameof(IsFetchingLicenseKeysInProgress));
                }
            }
        }

        /// <summary>
        /// True while the activation call is running. CanActivateLicenseKey reads it to block a
        /// second concurrent activation.
        /// </summary>
        public bool IsLicenseKeyActivationInProgress
        {
            get => this._isLicenseKeyActivationInProgress;
            private set
            {
                if (this._isLicenseKeyActivationInProgress != value)
                {
                    this._isLicenseKeyActivationInProgress = value;
                    this.RaisePropertyChanged(nameof(IsLicenseKeyActivationInProgress));
                }
            }
        }

        /// <summary>
        /// Always returns the same collection instance, so bindings observe the in-place Clear and
        /// Add calls rather than a replaced list.
        /// </summary>
        public ObservableCollection<LicenseKeyViewModel> LicenseKeys => this._licenseKeys;

        /// <summary>
        /// Set by LoadAsync to the active key's item or null, by a successful activation to the new
        /// item, and otherwise by the view.
        /// </summary>
        public LicenseKeyViewModel SelectedLicenseKey
        {
            get => this._selectedLicenseKey;
            set
            {
                if (this._selectedLicenseKey != value)
                {
                    this._selectedLicenseKey = value;
                    this.RaisePropertyChanged(nameof(SelectedLicenseKey));
                }
            }
        }

        /// <summary>
        /// Passes a null list, which forces LoadAsync to fetch the keys from the license service.
        /// </summary>
        public Task LoadAsync(CancellationToken cancellationToken)
            => this.LoadAsync(licenseKeys: null, cancellationToken);
            
        public async Task LoadAsync(IReadOnlyList<LicenseKey> licenseKeys, CancellationToken cancellationToken)
        {
            ErrorReporting.AddSessionEvent(nameof(WebPortalClient) + "." + nameof(SelectLicenseKeyDialogViewModel) + "." + nameof(LoadAsync));
            // Checked before any state changes, so an already-cancelled token leaves the current
            // list and selection untouched.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Clearing first makes a reload, for example after an expired selection, start
                // fresh without duplicate items or a stale selection.
                this.LicenseKeys.Clear();
                this.SelectedLicenseKey = null;
                // A null list and an empty list are treated the same: passing an empty list still
                // triggers a fetch. Zero keys are therefore shown only when the service itself
                // returns none.
                if (licenseKeys == null || licenseKeys.Count == 0)
                {
                    // The busy flag is raised only on the fetch path. Any exception from the
                    // fetch, including cancellation, propagates to the caller after the finally
                    // block runs.
                    this.IsFetchingLicenseKeysInProgress = true;
                    licenseKeys = await this._licenseService.FetchLicenseKeysAsync(this._account, this._licenseContext, cancellationToken);
                }
                foreach (LicenseKey licenseKey in licenseKeys)
                {
                    this.LicenseKeys.Add(new LicenseKeyViewModel(licenseKey));
                }
                // The active key is matched by its Key string rather than by instance, since the
                // service returns a separate object. If no item matches, FirstOrDefault yields
                // null and nothing is selected.
                LicenseKey activeLicenseKey = this._licenseService.GetActiveLicenseKey(this._account.Id, this._licenseContext);
                if (activeLicenseKey != null)
                {
                    this.SelectedLicenseKey = this.LicenseKeys.FirstOrDefault(k => k.Key == activeLicenseKey.Key);
                }
                // With one or more keys the list tab is shown; with none, tab 1 opens so the user
                // can activate a key.
                if (LicenseKeys.Count > 0)
                {
                    this.EnableAvailableLicenseKeysTab();
                }
                else
                {
                    this.EnableActivateLicenseKeysTab();
                }
            }
            finally
            {
                // Reset even when the fetch throws, so the busy indicator cannot stay on.
                this.IsFetchingLicenseKeysInProgress = false;
            }
        }

        private async Task SelectLicenseKeyAsync(object parameter = null)
        {
            // Captured up front for logging. With nothing selected, the logged key is the empty
            // string.
            var accountUserIdHash = _account.UserIdHash;
            var selectedLicenseKeyModel = SelectedLicenseKey?.Model;
            var licenseKeyString = selectedLicenseKeyModel?.Key ?? "";
            ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(SelectLicenseKeyAsync)}(" +
                $"AccountId={_account.Id}, UserId={accountUserIdHash}, IdentityProvider={_account.IdentityProvider}, SessionUUID={_account.SessionUuid}, " +
                $"{_licenseContext}, " +
                $"LicenseKey={licenseKeyString})");

            // Clears any earlier message before this attempt shows a new one.
            this.SnackbarService.Dismiss();

            // With no selection the method returns without completing the dialog.
            if (selectedLicenseKeyModel == null)
            {
                return;
            }

            // Expiry is judged against
            // _systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc, not against
            // DateTime.UtcNow.
            if (selectedLicenseKeyModel.IsExpired(this._systemTimeEvaluationService.SystemTimeCorrectedByServerTimeUtc))
            {
                 ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(SelectLicenseKeyAsync)} " +
                    "FailedWithLicenseOrLicenseKeyExpired(" +
                    $"AccountId={_account.Id}, UserId={accountUserIdHash}, IdentityProvider={_account.IdentityProvider}, SessionUUID={_account.SessionUuid}, " +
                    $"{_licenseContext}, " +
                    $"LicenseKey={licenseKeyString})");
                
                // Shows the error and keeps the dialog open. The reload below then replaces the
                // list and clears the selection.
                this.SnackbarService.ShowError(ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.SelectExpiredLicenseKeyError"]);

                try
                {
                    // Reloads through the null-list overload so the keys are fetched again.
                    // CancellationToken.None means nothing here cancels the reload.
                    await this.LoadAsync(CancellationToken.None);
                }
                catch (OperationCanceledException ex)
                {
                    // A cancelled or failed reload ends the dialog with the exception and a tag
                    // string. Nothing is rethrown, so the command itself does not fault.
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(SelectLicenseKeyAsync)} LoadCancelled");
                    this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                    {
                        Exception = ex,
                        ErrorReportingAdditionalMessage = nameof(WebPortalClient) + "." + nameof(SelectLicenseKeyDialogViewModel) + "." + nameof(SelectLicenseKeyAsync) 
                            + " LoadCancelled",
                    });
                }
                catch (Exception ex)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(SelectLicenseKeyAsync)} LoadFailedWithException");
                    this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                    {
                        Exception = ex,
                        ErrorReportingAdditionalMessage = nameof(WebPortalClient) + "." + nameof(SelectLicenseKeyDialogViewModel) + "." + nameof(SelectLicenseKeyAsync)
                            + " LoadFailedWithException",
                    });
                }
            }
            else
            {
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(SelectLicenseKeyAsync)} Success(" +
                    $"AccountId={_account.Id}, UserId={accountUserIdHash}, IdentityProvider={_account.IdentityProvider}, SessionUUID={_account.SessionUuid}, " +
                    $"{_licenseContext}, " +
                    $"LicenseKey={licenseKeyString})");
                
                // The only path that returns a selected key; it completes the dialog with the
                // chosen model.
                this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                {
                    SelectedKey = selectedLicenseKeyModel,
                });
            }
        }

        private async Task ActivateLicenseKeyAsync(object parameter = null)
        {
            // Null or empty input does nothing, even when this method is invoked without going
            // through CanActivateLicenseKey.
            if (string.IsNullOrEmpty(LicenseKeyToActivate))
            {
                return;
            }
            // Captured before the await so that logging after it uses the key that was submitted.
            var licenseKey = LicenseKeyToActivate;
            var accountUserIdHash = _account.UserIdHash;
            ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)}(" +
                $"AccountId={_account.Id}, UserId={accountUserIdHash}, IdentityProvider={_account.IdentityProvider}, SessionUUID={_account.SessionUuid}, " +
                $"{_licenseContext}, " +
                $"LicenseKey={licenseKey})");
            // Set before the await so that CanActivateLicenseKey reports false while the call
            // runs; the finally block clears it on every exit path.
            this.IsLicenseKeyActivationInProgress = true;
            try
            {
                // CancellationToken.None means this call is not cancelled from here. An
                // OperationCanceledException raised by the service is still caught below.
                var activatedLicenseKey = await this._licenseService.ActivateSoftwareLicenseKeyAsync(
                        LicenseKeyToActivate,
                        _account,
                        CancellationToken.None);
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} Success(" +
                    $"LicenseKey={licenseKey})");
                // The new key is appended and selected, the input is cleared and tab 0 is shown.
                // The dialog stays open so the user can confirm the key with the select command.
                var viewModel = new LicenseKeyViewModel(activatedLicenseKey);
                this.LicenseKeys.Add(viewModel);
                this.SelectedLicenseKey = viewModel;
                this.LicenseKeyToActivate = "";
                this.EnableAvailableLicenseKeysTab();
                // The success message is shown for 5 seconds and includes the activated key's Key.
                this.SnackbarService.ShowInfo(
                    ConfigBase.Translation.StringFormat("WebPortalSelectLicenseKeyDialog.ActivateLicenseKey.Success", activatedLicenseKey.Key),
                    TimeSpan.FromSeconds(5));
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged: no message is shown and the dialog stays open.
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} Cancelled");
                return;
            }
            catch (ActivateLicenseKeyFailedException ex)
            {
                // The flags are tested in this order, so if several are set the first one wins.
                // The first three show an error and leave the dialog open for another try.
                if (ex.LicenseKeyNotFound)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                        "FailedWithLicenseKeyNotFound(" +
                        $"LicenseKey={licenseKey})");
                    this.SnackbarService.ShowError(ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.ActivateLicenseKey.LicenseKeyNotFoundError"]);
                    return;
                }
                else if (ex.LicenseKeyAlreadyActivated)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                        "FailedWithLicenseKeyAlreadyActivated(" +
                        $"LicenseKey={licenseKey})");
                    this.SnackbarService.ShowError(ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.ActivateLicenseKey.LicenseKeyAlreadyActivatedError"]);
                    return;
                }
                else if (ex.LicenseOrLicenseKeyAlreadyExpired)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                        "FailedWithLicenseOrLicenseKeyAlreadyExpired(" +
                        $"LicenseKey={licenseKey})");
                    this.SnackbarService.ShowError(ConfigBase.Translation["WebPortalSelectLicenseKeyDialog.ActivateLicenseKey.LicenseOrLicenseKeyAlreadyExpiredError"]);
                    return;
                }
                else if (ex.UserLoginRequired)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                        "FailedWithUserLoginRequired");
                    // Login-required ends the dialog without an exception, leaving the caller to
                    // handle the login.
                    this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                    {
                        UserLoginRequired = true,
                    });
                    return;
                }

                // Any other activation failure ends the dialog, carrying the exception and its own
                // ErrorReportingAdditionalMessage.
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                    "Failed(" +
                    $"LicenseKey={licenseKey})");
                this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                {
                    Exception = ex,
                    ErrorReportingAdditionalMessage = ex.ErrorReportingAdditionalMessage,
                });
                return;
            }
            catch (Exception ex)
            {
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(SelectLicenseKeyDialogViewModel)}.{nameof(ActivateLicenseKeyAsync)} " +
                    "FailedWithUnexpectedError(" +
                    $"LicenseKey={licenseKey})");
                // An exception of any other type ends the dialog with a fixed tag message instead
                // of rethrowing.
                this._dialogCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult
                {
                    Exception = ex,
                    ErrorReportingAdditionalMessage = nameof(WebPortalClient) + "." + nameof(SelectLicenseKeyDialogViewModel) + "." + nameof(ActivateLicenseKeyAsync)
                        + " FailedWithUnexpectedError",
                });
                return;
            }
            finally
            {
                // Runs after every return above, so activation can be tried again.
                this.IsLicenseKeyActivationInProgress = false;
            }
        }

        /// <summary>
        /// Selection is allowed whenever an item is highlighted; expiry is checked only when the
        /// command runs.
        /// </summary>
        private bool CanSelectLicenseKey(object parameter = null) => this.SelectedLicenseKey != null;

        /// <summary>
        /// Requires typed text and no activation already in progress, which blocks a second
        /// concurrent request.
        /// </summary>
        private bool CanActivateLicenseKey(object parameter = null) => !string.IsNullOrEmpty(LicenseKeyToActivate) && !IsLicenseKeyActivationInProgress;

        private void EnableAvailableLicenseKeysTab() => this.SelectedTabIndex = 0;

        private void EnableActivateLicenseKeysTab() => this.SelectedTabIndex = 1;
    }
}
