// Stand-in for the WPF control library MaterialDesignThemes.Wpf, which the package registry here does
// not serve: only the members the library calls. A snackbar message carries content and an action;
// a pack icon is a plain control that shows the name of its kind.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        InformationOutline,
        Close
    }

    public class PackIcon : Label
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).Content = e.NewValue.ToString()));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public class SnackbarMessage : ContentControl
    {
        public static readonly RoutedEvent ActionClickEvent = EventManager.RegisterRoutedEvent(
            nameof(ActionClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SnackbarMessage));

        public object? ActionContent { get; set; }

        public event RoutedEventHandler ActionClick
        {
            add => AddHandler(ActionClickEvent, value);
            remove => RemoveHandler(ActionClickEvent, value);
        }
    }
}
