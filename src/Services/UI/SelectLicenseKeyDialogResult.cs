/*
 * Dialog result that carries the chosen key; success also requires a non-null key and no login
 * requirement.
 */
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Services.UI
{
    public class SelectLicenseKeyDialogResult : Result
    {
        public LicenseKey SelectedKey { get; set; }

        public bool UserLoginRequired { get; set; }

        public override bool IsSuccess()
        {
            return base.IsSuccess() && (SelectedKey != null) && (UserLoginRequired == false);
        }
    }
}
