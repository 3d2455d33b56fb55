/*
 * A view exposing a nullable dialog result, so true, false and unset are three distinct outcomes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welnodor.WebPortalClient
{
    public interface IDialogView
    {
        bool? DialogResult { get; set; }
    }
}
