/*
 * Request to download the license token for an account's license key, with app information and an
 * optional timeout. It follows the same equality rule as the create request: only type id, account
 * id and the key's Key value count.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class DownloadLicenseTokenCommand : Command<DownloadLicenseTokenResult>, IEquatable<DownloadLicenseTokenCommand>
    {
        public DownloadLicenseTokenCommand(long accountId, LicenseKey licenseKey, WebPortalAppInfo appInfo, TimeSpan? requestTimeout)
            : base(CommandTypeId.DownloadLicenseToken)
        {
            AccountId = accountId;
            // Both references are required, so LicenseKey is never null when Equals reads
            // LicenseKey.Key.
            LicenseKey = licenseKey ?? throw new ArgumentNullException("licenseKey");
            AppInfo = appInfo ?? throw new ArgumentNullException("appInfo");
            RequestTimeout = requestTimeout;
        }

        #region Properties

        public long AccountId { get; private set; }

        public LicenseKey LicenseKey { get; private set; }

        public WebPortalAppInfo AppInfo { get; private set; }

        public TimeSpan? RequestTimeout { get; private set; }
        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return Equals(obj as DownloadLicenseTokenCommand);
        }

        #endregion

        #region IEquatable<DownloadLicenseTokenCommand>

        public bool Equals(DownloadLicenseTokenCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            // Different app info or timeout does not make two download requests unequal.
            return TypeId == other.TypeId &&
                   AccountId == other.AccountId &&
                   LicenseKey.Key == other.LicenseKey.Key;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// Multiplies the running value by 23 plus each component hash. The null check on
        /// LicenseKey cannot fail for constructed instances.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;

                hash *= 23 + TypeId.GetHashCode();
                hash *= 23 + AccountId.GetHashCode();

                if (LicenseKey != null)
                {
                    hash *= 23 + LicenseKey.Key.GetHashCode();
                }

                return hash;
            }
        }

        #endregion
    }
}
