/*
 * Request to refresh the token for a license key given as text, with an optional desired token
 * lifetime, a force flag and a timeout. Equality and hashing cover the key, account, desired
 * lifetime and force flag, leaving out only the timeout.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class RefreshLicenseTokenCommand : Command<RefreshLicenseTokenResult>
    {
        public RefreshLicenseTokenCommand(long accountId, string licenseKey, TimeSpan? desiredValidTimeOfToken, bool forceRefresh, TimeSpan? requestTimeout)
            : base(CommandTypeId.RefreshLicenseToken)
        {
            // Null or empty keys both fail with ArgumentNullException.
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new ArgumentNullException("licenseKey");
            }

            AccountId = accountId;
            LicenseKey = licenseKey;
            DesiredValidTimeOfToken = desiredValidTimeOfToken;
            ForceRefresh = forceRefresh;
            RequestTimeout = requestTimeout;
        }

        #region Properties

        public long AccountId { get; private set; }

        public string LicenseKey { get; private set; }

        public TimeSpan? DesiredValidTimeOfToken { get; private set; }

        public bool ForceRefresh { get; private set; }

        public TimeSpan? RequestTimeout { get; private set; }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return Equals(obj as RefreshLicenseTokenCommand);
        }

        #endregion

        #region IEquatable<RefreshLicenseTokenCommand>

        public bool Equals(RefreshLicenseTokenCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            // Two unset lifetimes match, a set and an unset one do not, and two set ones compare
            // by value; for example, 10 minutes against no value is unequal. The key strings
            // compare ordinally with ==.
            return TypeId == other.TypeId &&
                   AccountId == other.AccountId &&
                   LicenseKey == other.LicenseKey &&
                   DesiredValidTimeOfToken.HasValue == other.DesiredValidTimeOfToken.HasValue &&
                   (DesiredValidTimeOfToken.HasValue ? DesiredValidTimeOfToken.Value.Equals(other.DesiredValidTimeOfToken.Value) : true) &&
                   ForceRefresh == other.ForceRefresh;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// The empty-key guard always passes for constructed instances. An unset lifetime skips its
        /// multiplication step, and equality requires both sides to be unset in that case.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;

                hash *= 23 + TypeId.GetHashCode();
                hash *= 23 + AccountId.GetHashCode();

                if (!string.IsNullOrEmpty(LicenseKey))
                {
                    hash *= 23 + LicenseKey.GetHashCode();
                }

                if (DesiredValidTimeOfToken.HasValue)
                {
                    hash *= 23 + DesiredValidTimeOfToken.Value.GetHashCode();
                }

                hash *= 23 + ForceRefresh.GetHashCode();

                return hash;
            }
        }

        #endregion
    }
}
