using Welnodor.WebPortalClient.Models;
using System;

namespace Welnodor.WebPortalClient.ViewModel
{
    /// <summary>
    /// Shows one licence key in the licence key dialog.
    /// </summary>
    public class LicenseKeyViewModel
    {
        public LicenseKeyViewModel(LicenseKey model)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
        }

        public LicenseKey Model { get; }

        public string Key => Model.Key;
    }
}
