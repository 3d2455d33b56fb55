/*
 * Declares a snackbar service built on MaterialDesignThemes. Info and error messages each have
 * three overloads: text only, text with action text, and text with action text plus handler. Each
 * overload has an optional timeout, and the service exposes whether a snackbar is active and its
 * current message.
 */
using MaterialDesignThemes.Wpf;
using System;

namespace Welnodor.WebPortalClient.Services.UI
{
    public interface ISnackbarService
    {
        bool IsSnackbarActive { get; }
        SnackbarMessage SnackbarMessage { get; }

        void ShowInfo(string text, TimeSpan? messageTimeout = default);
        void ShowInfo(string text, string actionText, TimeSpan? messageTimeout = default);
        /// <summary>
        /// The action handler is the Action supplied with the action text.
        /// </summary>
        void ShowInfo(string text, string actionText, Action actionHandler, TimeSpan? messageTimeout = default);

        void ShowError(string text, TimeSpan? messageTimeout = default);
        void ShowError(string text, string actionText, TimeSpan? messageTimeout = default);
        void ShowError(string text, string actionText, Action actionHandler, TimeSpan? messageTimeout = default);

        /// <summary>
        /// Dismiss is the only member that removes a message without waiting for a timeout.
        /// </summary>
        void Dismiss();
    }
}
