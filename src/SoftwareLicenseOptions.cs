/*
 * Caller settings for choosing a license key: a suggested key, and whether and where the key
 * selection dialog is shown.
 */
#nullable enable

namespace Welnodor.WebPortalClient
{
    public class SoftwareLicenseOptions
    {
        public string? SuggestedLicenseKey { get; set; }
        public bool ForceShowSelectLicenseKeyDialog { get; set; }
        public string? SelectLicenseKeyDialogTitle { get; set; }
        public bool HostSelectLicenseKeyDialogInDentalToolWindow { get; set; }
    }
}
