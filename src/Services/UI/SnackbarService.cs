/*
 * Manages one snackbar message at a time as a bindable view model, raising change notifications
 * for IsSnackbarActive and SnackbarMessage. Each Show call stops any running timeout and unhooks
 * the previous message's click handler. It then builds a new SnackbarMessage from an icon and
 * text, and optionally starts a DispatcherTimer whose tick dismisses it. Clicking the message's
 * action runs the handler stored for that message, or dismisses if none was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DentalConfig;
using GalaSoft.MvvmLight;
using MaterialDesignThemes.Wpf;

namespace Welnodor.WebPortalClient.Services.UI
{
    internal class SnackbarService : ViewModelBase, ISnackbarService
    {
        private readonly DispatcherTimer _timer;
        private bool _isSnackbarActive;
        private SnackbarMessage _snackbarMessage;
        /// <summary>
        /// Belongs to the current message only; every show replaces it, null included.
        /// </summary>
        private Action _messageActionHandler;

        private enum SnackbarMessageType
        {
            Info,
            Error
        }

        public SnackbarService()
        {
            // The timer runs on the dispatcher of the thread that constructs the service, so the
            // tick and its Dismiss run there.
            _timer = new DispatcherTimer();
            _timer.Tick += OnTimerTick;
        }

        public bool IsSnackbarActive
        {
            get => _isSnackbarActive;
            private set
            {
                // A notification is raised only on an actual change, so a repeated Dismiss raises
                // nothing.
                if (_isSnackbarActive != value)
                {
                    _isSnackbarActive = value;
                    RaisePropertyChanged(nameof(IsSnackbarActive));
                }
            }
        }

        public SnackbarMessage SnackbarMessage
        {
            get => _snackbarMessage;
            private set
            {
                // Compared by reference, so each new message object always notifies.
                if (_snackbarMessage != value)
                {
                    _snackbarMessage = value;
                    RaisePropertyChanged(nameof(SnackbarMessage));
                }
            }
        }

        /// <summary>
        /// With the translated default action text and Dismiss as the action, clicking simply hides
        /// the message.
        /// </summary>
        public void ShowInfo(string text, TimeSpan? messageTimeout = null)
        {
            var actionText = ConfigBase.Translation["WebPortalSnackbarDefaultActionText"];
            ShowMessage(SnackbarMessageType.Info, text, actionText, Dismiss, messageTimeout);
        }

        public void ShowInfo(string text, string actionText, TimeSpan? messageTimeout = null)
        {
            ShowMessage(SnackbarMessageType.Info, text, actionText, Dismiss, messageTimeout);
        }

        /// <summary>
        /// The supplied handler replaces Dismiss. Unless the handler dismisses, clicking leaves the
        /// message shown until a timeout or a later call; a null handler falls back to Dismiss.
        /// </summary>
        public void ShowInfo(string text, string actionText, Action actionHandler, TimeSpan? messageTimeout = null)
        {
             ShowMessage(SnackbarMessageType.Info, text, actionText, actionHandler, messageTimeout);
        }

        public void ShowError(string text, TimeSpan? messageTimeout = null)
        {
            var actionText = ConfigBase.Translation["WebPortalSnackbarDefaultActionText"];
            ShowMessage(SnackbarMessageType.Error, text, actionText, Dismiss, messageTimeout);
        }

        public void ShowError(string text, string actionText, TimeSpan? messageTimeout = null)
        {
            ShowMessage(SnackbarMessageType.Error, text, actionText, Dismiss, messageTimeout);
        }

        public void ShowError(string text, string actionText, Action actionHandler, TimeSpan? messageTimeout = null)
        {
            ShowMessage(SnackbarMessageType.Error, text, actionText, actionHandler, messageTimeout);
        }

        public void Dismiss()
        {
            IsSnackbarActive = false;
            SnackbarMessage = null;

            // Stopping the timer means an earlier timeout cannot fire after a manual dismiss.
            _timer.Stop();
        }

        private void ShowMessage(SnackbarMessageType messageType, string text, string actionText, Action actionHandler = null, TimeSpan? messageTimeout = null)
        {
            // Without this, an earlier message's timeout could dismiss the new message, most
            // visibly when the new one has no timeout.
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }

            // Detaches the old message so its action button no longer calls into this service.
            if (SnackbarMessage != null)
            {
                SnackbarMessage.ActionClick -= OnMessageActionClick;
            }

            _messageActionHandler = actionHandler;

            SnackbarMessage = new SnackbarMessage
            {
                Content = CreateSnackbarMessageContent(text, messageType),
                ActionContent = actionText
            };
            SnackbarMessage.ActionClick += OnMessageActionClick;

            IsSnackbarActive = true;

            // A null, zero or negative timeout leaves the message up until it is dismissed or
            // replaced. For example, 5 seconds sets the interval to 5 s, and the first tick calls
            // Dismiss, which also stops the timer.
            if (messageTimeout.HasValue && messageTimeout > TimeSpan.Zero)
            {
                _timer.Interval = messageTimeout.Value;
                _timer.Start();
            }
        }

        private void OnMessageActionClick(object sender, RoutedEventArgs e)
        {
            if (_messageActionHandler != null)
            {
                _messageActionHandler();
            }
            else
            {
                Dismiss();
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            Dismiss();
        }

        /// <summary>
        /// Builds a horizontal panel holding an icon followed by the text, both centred with 8-unit
        /// side margins and the text using the application's MidSubHeaderTextBlock style.
        /// </summary>
        private FrameworkElement CreateSnackbarMessageContent(string text, SnackbarMessageType messageType)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var messageTypeIcon = new PackIcon
            {
                Height = 28,
                Width = 28,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
            };

            var infoTextBlock = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                Style = (Style) Application.Current.Resources["MidSubHeaderTextBlock"],
            };

            switch (messageType)
            {
                case SnackbarMessageType.Info:
                    {
                        messageTypeIcon.Kind = PackIconKind.InformationOutline;
                        break;
                    }
                case SnackbarMessageType.Error:
                    {
                        // Errors get a close icon and the ValidationErrorBrush on both the icon
                        // and the text; info messages keep the default colours.
                        messageTypeIcon.Kind = PackIconKind.Close;
                        messageTypeIcon.Foreground = (Brush)Application.Current.Resources["ValidationErrorBrush"];
                        infoTextBlock.Foreground = (Brush)Application.Current.Resources["ValidationErrorBrush"];
                        break;
                    }
            }

            panel.Children.Add(messageTypeIcon);
            panel.Children.Add(infoTextBlock);

            return panel;
        }
    }
}
