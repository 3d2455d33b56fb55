using Welnodor.WebPortalClient.ViewModel;
using System.Windows;

namespace Welnodor.WebPortalClient.View
{
    /// <summary>
    /// Lists the accounts to switch to, add or remove. The DataContext is the
    /// <see cref="SelectAccountDialogViewModel"/>.
    /// </summary>
    public partial class SelectAccountWindow : Window, ISelectAccountDialogView
    {
        public SelectAccountWindow()
        {
            InitializeComponent();
            // The DataContext is set after construction, in the object initializer.
            DataContextChanged += OnDataContextChanged;
        }

        public void CenterOnScreen()
        {
            Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - ActualHeight) / 2;
        }

        public void MoveOffScreen()
        {
            Left = SystemParameters.VirtualScreenLeft - ActualWidth;
        }

        public void Dispose()
        {
            (DataContext as SelectAccountDialogViewModel)?.SetDialogView(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as SelectAccountDialogViewModel)?.SetDialogView(null);
            (e.NewValue as SelectAccountDialogViewModel)?.SetDialogView(this);
        }
    }
}
