/*
 * Numeric ids for command types, each set explicitly from 1 to 6 so that reordering the members
 * changes no value.
 */
using Welnodor.WebPortalClient.Models.Events;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public enum CommandTypeId
    {
        RefreshSession = 1,
        CreateLicenseToken = 2,
        DownloadLicenseToken = 3,
        RefreshLicenseToken = 4,
        UpgradeLicenseToken = 5,
        CreateDynamicLicense = 6
    }
}
