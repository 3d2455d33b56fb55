/*
 * Describes the product and application a license applies to, and compares such descriptions by
 * value. ProductMode is required and every other field is optional. Equals and GetHashCode treat
 * an unset field as matching only another unset one. ToString prints ProductMode followed by the
 * set fields only, in a fixed order.
 */
using System;
using System.Text;

namespace Welnodor.WebPortalClient
{
    public class SoftwareLicenseContext : IEquatable<SoftwareLicenseContext>
    {
        public long? ClientId { get; set; }
        /// <summary>
        /// Set only by the constructor, so it is never null or empty afterwards.
        /// </summary>
        public string ProductMode { get; private set; }
        public string? ApplicationName { get; set; }
        public Version? ApplicationVersion { get; set; }
        public int? ApplicationCID { get; set; }
        public string? VendorProductName { get; set; }
        public int? EngineBuild { get; set; }

        public SoftwareLicenseContext(string productMode)
        {
            // An empty mode is rejected with the same exception as a null one.
            if (string.IsNullOrEmpty(productMode))
            {
                throw new ArgumentNullException(nameof(productMode));
            }

            ProductMode = productMode;
        }

        public string GetProductModeDataAsString()
        {
            return "";
        }

        public override string ToString()
        {
            var data = new StringBuilder();

            // ProductMode always comes first; each optional field follows only when set, separated
            // by ", ", e.g. "ProductMode=X, ClientId=5".
            data.Append($"ProductMode={ProductMode}");

            if (ClientId != null)
            {
                data.Append($", ClientId={ClientId.Value}");
            }

            if (string.IsNullOrEmpty(ApplicationName) == false)
            {
                data.Append($", ApplicationName={ApplicationName}");
            }

            if (ApplicationVersion != null)
            {
                data.Append($", ApplicationVersion={ApplicationVersion}");
            }

            if (ApplicationCID != null)
            {
                data.Append($", ApplicationCID={ApplicationCID.Value}");
            }

            if (string.IsNullOrEmpty(VendorProductName) == false)
            {
                data.Append($", VendorProductName={VendorProductName}");
            }

            if (EngineBuild != null)
            {
                data.Append($", EngineBuild={EngineBuild.Value}");
            }

            return data.ToString();
        }

        public override bool Equals(object? obj)
        {
            // Any object that is not a context, and null, reaches the typed overload as null and
            // compares unequal.
            return Equals(obj as SoftwareLicenseContext);
        }

        public bool Equals(SoftwareLicenseContext? other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            // For each optional field, both unset passes on, exactly one unset fails, and
            // otherwise the values must be equal: ClientId 5 against null is unequal, and null
            // against null moves to the next field.
            if (ClientId != null || other.ClientId != null)
            {
                if (ClientId == null || other.ClientId == null || ClientId.Value.Equals(other.ClientId.Value) == false)
                {
                    return false;
                }
            }

            // Ordinal, case-sensitive comparison.
            if (string.Equals(ProductMode, other.ProductMode) == false)
            {
                return false;
            }

            // An empty string counts as unset here, so an empty name and a null name compare
            // equal.
            if (string.IsNullOrEmpty(ApplicationName) == false || string.IsNullOrEmpty(other.ApplicationName) == false)
            {
                if (string.IsNullOrEmpty(ApplicationName) || string.IsNullOrEmpty(other.ApplicationName) || string.Equals(ApplicationName, other.ApplicationName) == false)
                {
                    return false;
                }
            }

            if (ApplicationVersion != null || other.ApplicationVersion != null)
            {
                if (ApplicationVersion is null || other.ApplicationVersion is null || ApplicationVersion.Equals(other.ApplicationVersion) == false)
                {
                    return false;
                }
            }

            if (ApplicationCID != null || other.ApplicationCID != null)
            {
                if (ApplicationCID is null || other.ApplicationCID is null || ApplicationCID.Value.Equals(other.ApplicationCID.Value) == false)
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(VendorProductName) == false || string.IsNullOrEmpty(other.VendorProductName) == false)
            {
                if (string.IsNullOrEmpty(VendorProductName) || string.IsNullOrEmpty(other.VendorProductName) || string.Equals(VendorProductName, other.VendorProductName) == false)
                {
                    return false;
                }
            }

            if (EngineBuild != null || other.EngineBuild != null)
            {
                if (EngineBuild is null || other.EngineBuild is null || EngineBuild.Value.Equals(other.EngineBuild.Value) == false)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            //
            // 17 = prime number
            // 23 = prime number
            //
            var hashCode = 17;

            // Hashing skips exactly the fields Equals treats as unset, empty strings included, so
            // equal contexts produce equal hash codes. Each set field multiplies the running value
            // by 23 plus its hash, and the product overflows silently in an unchecked context.
            if (ClientId.HasValue)
            {
                hashCode *= (23 + ClientId.Value.GetHashCode());
            }

            // Always included, since ProductMode is never null; with no optional field set the
            // result is 17 × (23 + ProductMode's hash).
            hashCode *= (23 + ProductMode.GetHashCode());

            if (string.IsNullOrEmpty(ApplicationName) == false)
            {
                hashCode *= (23 + ApplicationName.GetHashCode());
            }

            if (ApplicationVersion != null)
            {
                hashCode *= (23 + ApplicationVersion.GetHashCode());
            }

            if (ApplicationCID != null)
            {
                hashCode *= (23 + ApplicationCID.Value.GetHashCode());
            }

            if (string.IsNullOrEmpty(VendorProductName) == false)
            {
                hashCode *= (23 + VendorProductName.GetHashCode());
            }

            if (EngineBuild != null)
            {
                hashCode *= (23 + EngineBuild.Value.GetHashCode());
            }

            return hashCode;
        }
    }
}
