/*
 * Describes a request to upgrade a license token for an account, a license key and a machine. It
 * also carries a flag that allows an upgraded event and an optional request timeout. Instances
 * cannot change after construction and compare by value, with the timeout left out of both
 * equality and hashing.
 */
namespace Welnodor.WebPortalClient.Models.Commands
{
    using System;

    public class UpgradeLicenseTokenCommand : Command<UpgradeLicenseTokenResult>
    {
        public UpgradeLicenseTokenCommand(long accountId, string licenseKey, string machineGuidN, bool canRaiseUpgradedEvent, TimeSpan? requestTimeout)
            : base(CommandTypeId.UpgradeLicenseToken)
        {
            // Null and empty values are both rejected, each with ArgumentNullException.
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new ArgumentNullException(nameof(licenseKey));
            }

            if (string.IsNullOrEmpty(machineGuidN))
            {
                throw new ArgumentNullException(nameof(machineGuidN));
            }

            this.AccountId = accountId;
            this.LicenseKey = licenseKey;
            this.MachineGuidN = machineGuidN;
            this.CanRaiseUpgradedEvent = canRaiseUpgradedEvent;
            this.RequestTimeout = requestTimeout;
        }

        public long AccountId { get; private set; }

        public string LicenseKey { get; private set; }

        public string MachineGuidN { get; private set; }

        public bool CanRaiseUpgradedEvent { get; private set; }

        public TimeSpan? RequestTimeout { get; private set; }

        public override bool Equals(object obj)
        {
            // An object of any other type, or null, becomes null through the cast and so compares
            // unequal.
            return Equals(obj as UpgradeLicenseTokenCommand);
        }

        public bool Equals(UpgradeLicenseTokenCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            // RequestTimeout is not compared, so commands that differ only in timeout are equal.
            return this.TypeId == other.TypeId && this.AccountId == other.AccountId && this.LicenseKey == other.LicenseKey && this.MachineGuidN == other.MachineGuidN && this.CanRaiseUpgradedEvent == other.CanRaiseUpgradedEvent;
        }

        public override int GetHashCode()
        {
            // Combines only fields that Equals compares, so equal commands always hash alike; a
            // null or empty string field is skipped instead of hashed.
            var hash = 17;
            hash *= 23 + this.TypeId.GetHashCode();
            hash *= 23 + this.AccountId.GetHashCode();
            if (!string.IsNullOrEmpty(this.LicenseKey))
            {
                hash *= 23 + this.LicenseKey.GetHashCode();
            }

            if (!string.IsNullOrEmpty(this.MachineGuidN))
            {
                hash *= 23 + this.MachineGuidN.GetHashCode();
            }

            hash *= 23 + this.CanRaiseUpgradedEvent.GetHashCode();
            return hash;
        }
    }
}
