/*
 * Input bundle for the license-key dialog. The constructors reject a missing title, account or
 * context, and they copy the keys into a fresh list. Only the hosting flag can change afterwards.
 */
using System;
using System.Collections.Generic;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Services.UI
{
    public class SelectLicenseKeyDialogOptions
    {
        /// <summary>
        /// Overload without keys that passes null, which the main constructor turns into an empty
        /// list.
        /// </summary>
        public SelectLicenseKeyDialogOptions(string dialogTitle, Account account, SoftwareLicenseContext context, bool hostDialogInDentalToolWindow = false)
            : this(dialogTitle, account, context, null, hostDialogInDentalToolWindow)
        {
        }

        public SelectLicenseKeyDialogOptions(string dialogTitle, Account account, SoftwareLicenseContext context, IEnumerable<LicenseKey> licenseKeys, bool hostDialogInDentalToolWindow = false)
        {
            // An empty title is rejected as well, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(dialogTitle))
            {
                throw new ArgumentNullException(nameof(dialogTitle));
            }

            DialogTitle = dialogTitle;
            Account = account ?? throw new ArgumentNullException(nameof(account));
            Context = context ?? throw new ArgumentNullException(nameof(context));
            // Copying decouples the list from the caller's sequence; a null sequence becomes an
            // empty list.
            LicenseKeys = new List<LicenseKey>(licenseKeys ?? Array.Empty<LicenseKey>());
            HostDialogInDentalToolWindow = hostDialogInDentalToolWindow;
        }

        public string DialogTitle { get; }

        public Account Account { get; }

        public SoftwareLicenseContext Context { get; }

        public IReadOnlyList<LicenseKey> LicenseKeys { get; }

        public bool HostDialogInDentalToolWindow { get; set; }
    }
}
