/*
 * Code-behind for a user control that exposes its styling as dependency properties, so the values
 * can be bound or set from XAML. It also filters the account list so the active account is not
 * offered among the others. On first load, if no icon color was set, it takes one from the
 * application's resources.
 */
using Welnodor.WebPortalClient.ViewModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Welnodor.WebPortalClient.View
{
    public partial class AccountSettingsView : UserControl
    {
        /// <summary>
        /// Defaults to null; OnLoaded supplies a color only while the value is still null.
        /// </summary>
        public static readonly DependencyProperty IconColorProperty =
            DependencyProperty.Register(
                nameof(IconColor),
                typeof(SolidColorBrush),
                typeof(AccountSettingsView),
                new PropertyMetadata(null));

        /// <summary>
        /// Opacity defaults to 1.0 and size to 16.0.
        /// </summary>
        public static readonly DependencyProperty IconOpacityProperty =
            DependencyProperty.Register(
                nameof(IconOpacity),
                typeof(double),
                typeof(AccountSettingsView),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty IconSizeProperty =
            DependencyProperty.Register(
                nameof(IconSize),
                typeof(double),
                typeof(AccountSettingsView),
                new PropertyMetadata(16.0));

        /// <summary>
        /// Defaults to null, so no style is applied unless one is set.
        /// </summary>
        public static readonly DependencyProperty ButtonStyleProperty =
            DependencyProperty.Register(
                nameof(ButtonStyle),
                typeof(Style),
                typeof(AccountSettingsView),
                new PropertyMetadata(null));

        public AccountSettingsView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Defaults to PlacementMode.Left.
        /// </summary>
        public static readonly DependencyProperty PopupPlacementProperty =
            DependencyProperty.Register(
                nameof(PopupPlacement),
                typeof(PlacementMode),
                typeof(AccountSettingsView),
                new PropertyMetadata(PlacementMode.Left));

        public PlacementMode PopupPlacement
        {
            get => (PlacementMode)GetValue(PopupPlacementProperty);
            set => SetValue(PopupPlacementProperty, value);
        }

        public AccountSettingsViewModel? ViewModel
        {
            // Returns null when the DataContext is anything other than an
            // AccountSettingsViewModel; setting it replaces the whole DataContext.
            get => DataContext as AccountSettingsViewModel;
            set => DataContext = value;
        }

        public Style ButtonStyle
        {
            get => (Style)GetValue(ButtonStyleProperty);
            set => SetValue(ButtonStyleProperty, value);
        }

        public SolidColorBrush IconColor
        {
            get => (SolidColorBrush)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        public double IconOpacity
        {
            get => (double)GetValue(IconOpacityProperty);
            set => SetValue(IconOpacityProperty, value);
        }

        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the color is filled at most once even if Loaded fires again
            // when the control is re-added to the visual tree.
            Loaded -= OnLoaded;

            // Don't override explicitly set color
            if (IconColor is not null)
            {
                return;
            }

            // Leave the color unset if no application resources are available
            if (Application.Current is null)
            {
                return;
            }

            // Falls back to black when the resource is missing or is not a SolidColorBrush.
            IconColor = Application.Current.TryFindResource("MidContrastPrimaryBrush") as SolidColorBrush ?? Brushes.Black;
        }

        /// <summary>
        /// Filter provided to the CollectionViewSource for filtering out the active
        /// account from the other accounts the user can log into.
        /// </summary>
        private void OtherAccountsFilter(object sender, FilterEventArgs e)
        {
            // Items that are not AccountViewModel instances are rejected as well, not only the
            // active account.
            e.Accepted = e.Item is AccountViewModel { IsActive: false };
        }
    }
}
