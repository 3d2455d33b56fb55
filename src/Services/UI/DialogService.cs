/*
 * Shows the license-key selection window on the WPF UI thread and returns a result that holds
 * either the chosen key or the reason no key was chosen. The method builds a view model that
 * shares a TaskCompletionSource with the window. It opens the view either in a dental tool window
 * host or in a standalone window, then loads the keys. It then awaits that completion source,
 * which the window's Closed handler or the cancellation token completes. Failures and cancellation
 * inside the main body become session events and fields on the result rather than thrown
 * exceptions. The finally block always closes the window, releases the splash-screen lock and
 * restores the shutdown mode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DentalConfig;
using Welnodor.WebPortalClient.Time;
using Welnodor.WebPortalClient.ViewModel;

namespace Welnodor.WebPortalClient.Services.UI
{
    internal class DialogService : IDialogService
    {
        public async Task<SelectLicenseKeyDialogResult> ShowSelectLicenseKeyDialogAsync(ILicenseService licenseService, ISystemTimeEvaluationService systemTimeEvaluationService, SelectLicenseKeyDialogOptions options, CancellationToken cancellationToken)
        {
            // When called off the UI thread, the whole method is re-run on the dispatcher.
            // InvokeAsync then yields a task whose result is the inner task, so it is awaited
            // twice to reach the dialog result itself.
            if (Application.Current.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return await await Application.Current.Dispatcher.InvokeAsync(() => ShowSelectLicenseKeyDialogAsync(licenseService, systemTimeEvaluationService, options, cancellationToken));
            }

            // Created before the try because the catch blocks fill in and return this same
            // instance; on the normal path it is replaced by the completion source's result.
            var result = new SelectLicenseKeyDialogResult();

            // Captured so the finally block can restore it on every exit path, including early
            // returns and caught exceptions.
            var oldShutdownMode = Application.Current.ShutdownMode;
            // Completed by whichever happens first: the window closing, with the current
            // selection, or the token cancelling it. It is also handed to the view model.
            var dialogTaskCompletionSource = new TaskCompletionSource<SelectLicenseKeyDialogResult>();
            ExoSplashScreen.TemporaryHideSplashScreenLock temporaryHideSplashScreenLock = null;
            Window window = null;
            try
            {
                // The argument checks sit inside the try, so a null argument is returned as a
                // FailedWithException result instead of reaching the caller as an exception.
                if (licenseService == null) { throw new ArgumentNullException(nameof(licenseService)); }
                if (systemTimeEvaluationService == null) { throw new ArgumentNullException(nameof(systemTimeEvaluationService)); }
                if (options == null) { throw new ArgumentNullException(nameof(options)); }

                // When no window is open, this dialog may be the application's only window. Under
                // OnLastWindowClose, closing it would shut the application down, so explicit
                // shutdown is used until finally restores the old mode.
                if (Application.Current.Windows == null || Application.Current.Windows.Count == 0)
                {
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                var account = options.Account;
                var accountUserIdHash = account.UserIdHash;
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)}(AccountId={account.Id}, UserId={accountUserIdHash}, IdentityProvider={account.IdentityProvider}, SessionUUID={account.SessionUuid}, {options.Context})");

                var dialogViewModel = new SelectLicenseKeyDialogViewModel(
                    licenseService,
                    systemTimeEvaluationService,
                    new SnackbarService(),
                    options.Context,
                    options.Account,
                    dialogTaskCompletionSource
                    );

                // Only a main window that has finished loading is used as owner; otherwise the
                // dialog opens without an owner.
                var owner = Application.Current?.MainWindow?.IsLoaded == true ? Application.Current.MainWindow : null;

                if (options.HostDialogInDentalToolWindow)
                {
                    window = new DentalGUIHelper.DentalToolWindowBase(owner, new Welnodor.WebPortalClient.View.SelectLicenseKeyView(), options.DialogTitle);
                    window.DataContext = dialogViewModel;
                    window.MinWidth = 900;
                    window.MinHeight = 600;

                    window.ResizeMode = ResizeMode.CanResizeWithGrip;
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    window = new Welnodor.WebPortalClient.View.SelectLicenseKeyWindow();
                    window.Owner = owner;
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.ShowInTaskbar = true;
                    window.ShowActivated = true;
                    window.MinWidth = 900;
                    window.MinHeight = 600;
                    window.Title = options.DialogTitle;
                    window.DataContext = dialogViewModel;
                }

                // On cancellation the completion source is cancelled first, so the await below
                // throws OperationCanceledException into the outer catch. The close is posted
                // through the window's dispatcher because the callback can run on another thread.
                cancellationToken.Register(() =>
                {
                    dialogTaskCompletionSource.TrySetCanceled();
                    window.Dispatcher.InvokeAsync(() => window.Close());
                });

                // Any close, whether from the user, from cancellation or from the finally block,
                // tries to complete with the current selection. TrySetResult ignores every call
                // after the first completion.
                window.Closed += (sender, e) =>
                {
                    dialogTaskCompletionSource.TrySetResult(new SelectLicenseKeyDialogResult()
                    {
                        SelectedKey = dialogViewModel.SelectedLicenseKey?.Model
                    });
                };

                // Taken just before Show so the splash screen stays hidden while the dialog is
                // visible; it is released in finally.
                temporaryHideSplashScreenLock = ExoSplashScreen.GetTemporaryHideSplashScreenLockOfCurrentSplashScreen();
                window.Show();

                // A failed or cancelled load returns at once; the finally block still closes the
                // window that was already shown.
                try
                {
                    await dialogViewModel.LoadAsync(options.LicenseKeys, cancellationToken);
                }
                catch (OperationCanceledException operationCanceledException)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.LoadDialogCancelled)}");
                    result.Exception = operationCanceledException;
                    result.ErrorReportingAdditionalMessage = $"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.LoadDialogCancelled)}";
                    return result;
                }
                catch (Exception exception)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.LoadDialogFailedWithException)}");
                    result.Exception = exception;
                    result.ErrorReportingAdditionalMessage = $"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.LoadDialogFailedWithException)}";
                    return result;
                }

                // Suspends until the window closes or the token cancels; a cancellation surfaces
                // here as OperationCanceledException.
                result = await dialogTaskCompletionSource.Task;

                // Three outcomes are logged. Success requires a key and no login requirement, an
                // error or login flag counts as failure, and anything else means the window closed
                // without a selection.
                if (result.IsSuccess())
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.Success)}(SelectedLicenseKey={result.SelectedKey.Key})");
                }
                else if (result.HasException || result.HasErrorReportingAdditionalMessage || result.UserLoginRequired)
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.Failed)}(UserLoginRequired={result.UserLoginRequired})");
                }
                else
                {
                    ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.ClosedWithoutSelectedLicenseKey)}");
                }
            }
            catch (OperationCanceledException operationCanceledException)
            {
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.Cancelled)}");
                result.Exception = operationCanceledException;
                result.ErrorReportingAdditionalMessage = $"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.Cancelled)}";
                return result;
            }
            catch (Exception exception)
            {
                ErrorReporting.AddSessionEvent($"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.FailedWithException)}");
                result.Exception = exception;
                result.ErrorReportingAdditionalMessage = $"{nameof(WebPortalClient)}.{nameof(DialogService)}.{nameof(ShowSelectLicenseKeyDialogAsync)} {nameof(SelectLicenseKey.FailedWithException)}";
                return result;
            }
            finally
            {
                try
                {
                    // Close and Dispose are each guarded on their own, so a failure in one cannot
                    // skip the next step or the shutdown-mode restore.
                    window?.Close();
                }
                catch (Exception) { }

                try
                {
                    temporaryHideSplashScreenLock?.Dispose();
                }
                catch (Exception) { }

                Application.Current.ShutdownMode = oldShutdownMode;
            }

            return result;
        }
    }
}
