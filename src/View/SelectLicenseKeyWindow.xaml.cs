using System.Windows;

namespace Welnodor.WebPortalClient.View
{
    /// <summary>
    /// Hosts the <see cref="SelectLicenseKeyView"/>, which takes the window's DataContext.
    /// </summary>
    public partial class SelectLicenseKeyWindow : Window
    {
        public SelectLicenseKeyWindow()
        {
            InitializeComponent();
        }
    }
}
