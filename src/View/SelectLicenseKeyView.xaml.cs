using System.Windows.Controls;

namespace Welnodor.WebPortalClient.View
{
    /// <summary>
    /// The licence key dialog's content. The DataContext is the SelectLicenseKeyDialogViewModel.
    /// </summary>
    public partial class SelectLicenseKeyView : UserControl
    {
        public SelectLicenseKeyView()
        {
            InitializeComponent();
        }
    }
}
