/*
 * A dialog view that can be navigated to a URI.
 */
using System;

namespace Welnodor.WebPortalClient
{
    public interface IWebViewControl : IDialogView
    {
        void NavigateTo(Uri uri);
    }
}
