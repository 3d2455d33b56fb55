/*
 * Request to create a license token for an account's license key, carrying app information and an
 * optional timeout. Equality and hashing look only at type id, account id and the key's Key value,
 * so app info and timeout do not separate two requests.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CreateLicenseTokenCommand : Command<CreateLicenseTokenResult>, IEquatable<CreateLicenseTokenCommand>
    {
        public CreateLicenseTokenCommand(long accountId, LicenseKey licenseKey, WebPortalAppInfo appInfo, TimeSpan? requestTimeout)
            : base(CommandTypeId.CreateLicenseToken)
        {
            AccountId = accountId;
            // A null key or app info fails construction, so LicenseKey is never null when Equals
            // reads its Key.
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
            return Equals(obj as CreateLicenseTokenCommand);
        }

        #endregion

        #region IEquatable<CreateLicenseTokenCommand>

        public bool Equals(CreateLicenseTokenCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return TypeId == other.TypeId &&
                   AccountId == other.AccountId &&
                   LicenseKey.Key == other.LicenseKey.Key;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// Uses the same multiply-by-23-plus-hash step as the other commands. The null guard never
        /// triggers for constructed instances, because the constructor rejects a null key.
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
