/*
 * Compares commands by their key fields, so a hashed collection can treat two separately built
 * commands with the same parameters as one. Both methods dispatch on the exact runtime type to
 * that command's own typed Equals and GetHashCode. Any type not listed, including a subclass of a
 * listed one, throws NotSupportedException. The two dispatch lists must stay in step, because a
 * class added to one list and not the other makes the comparer throw in the other method.
 */
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CommandEqualityComparer : IEqualityComparer<Command>
    {
        public bool Equals(Command x, Command y)
        {
            // The same reference, including both null, counts as equal before any type dispatch.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null)
            {
                return false;
            }

            if (y == null)
            {
                return false;
            }

            // A different TypeId rejects the pair before any of the casts below are reached.
            if (x.TypeId != y.TypeId)
            {
                return false;
            }

            // Only x's runtime type is checked. y is cast to the same class on the assumption that
            // a matching TypeId means a matching class; a different class would make the cast
            // throw InvalidCastException.
            if (x.GetType() == typeof(RefreshSessionCommand))
            {
                var refreshSessionCommandA = (RefreshSessionCommand)x;
                var refreshSessionCommandB = (RefreshSessionCommand)y;

                // The static type makes this call the typed Equals(RefreshSessionCommand)
                // overload, not Equals(object).
                return refreshSessionCommandA.Equals(refreshSessionCommandB);
            }

            if (x.GetType() == typeof(CreateLicenseTokenCommand))
            {
                var createLicenseTokenCommandA = (CreateLicenseTokenCommand)x;
                var createLicenseTokenCommandB = (CreateLicenseTokenCommand)y;

                return createLicenseTokenCommandA.Equals(createLicenseTokenCommandB);
            }

            if (x.GetType() == typeof(DownloadLicenseTokenCommand))
            {
                var downloadLicenseTokenCommandA = (DownloadLicenseTokenCommand)x;
                var downloadLicenseTokenCommandB = (DownloadLicenseTokenCommand)y;

                return downloadLicenseTokenCommandA.Equals(downloadLicenseTokenCommandB);
            }

            if (x.GetType() == typeof(RefreshLicenseTokenCommand))
            {
                var refreshLicenseTokenCommandA = (RefreshLicenseTokenCommand)x;
                var refreshLicenseTokenCommandB = (RefreshLicenseTokenCommand)y;

                return refreshLicenseTokenCommandA.Equals(refreshLicenseTokenCommandB);
            }

            if (x.GetType() == typeof(UpgradeLicenseTokenCommand))
            {
                var upgradeLicenseTokenCommandA = (UpgradeLicenseTokenCommand)x;
                var upgradeLicenseTokenCommandB = (UpgradeLicenseTokenCommand)y;

                return upgradeLicenseTokenCommandA.Equals(upgradeLicenseTokenCommandB);
            }

            if (x.GetType() == typeof(CreateDynamicLicenseCommand))
            {
                var createDynamicLicenseCommandA = (CreateDynamicLicenseCommand)x;
                var createDynamicLicenseCommandB = (CreateDynamicLicenseCommand)y;

                return createDynamicLicenseCommandA.Equals(createDynamicLicenseCommandB);
            }

            // Reached for any pair with equal TypeId whose class is not one of the six above.
            throw new NotSupportedException($"The {x.GetType().Name} command is not supported.");
        }

        /// <summary>
        /// Mirrors the dispatch in Equals, so equal commands get their hashes from the same
        /// per-class method.
        /// </summary>
        public int GetHashCode(Command obj)
        {
            if (obj.GetType() == typeof(RefreshSessionCommand))
            {
                return ((RefreshSessionCommand)obj).GetHashCode();
            }

            if (obj.GetType() == typeof(CreateLicenseTokenCommand))
            {
                return ((CreateLicenseTokenCommand)obj).GetHashCode();
            }

            if (obj.GetType() == typeof(DownloadLicenseTokenCommand))
            {
                return ((DownloadLicenseTokenCommand)obj).GetHashCode();
            }

            if (obj.GetType() == typeof(RefreshLicenseTokenCommand))
            {
                return ((RefreshLicenseTokenCommand)obj).GetHashCode();
            }

            if (obj.GetType() == typeof(UpgradeLicenseTokenCommand))
            {
                return ((UpgradeLicenseTokenCommand)obj).GetHashCode();
            }

            if (obj.GetType() == typeof(CreateDynamicLicenseCommand))
            {
                return ((CreateDynamicLicenseCommand)obj).GetHashCode();
            }

            throw new NotSupportedException($"The {obj.GetType().Name} command is not supported.");
        }
    }
}
