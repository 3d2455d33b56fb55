using System;
using System.Diagnostics.CodeAnalysis;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// A set of supported api versions for this client version.
    /// </summary>
    public sealed class ApiVersion : IComparable<ApiVersion>, IEquatable<ApiVersion>
    {
        /// <summary>
        /// API version 1.
        /// </summary>
        public static ApiVersion V1 { get; } = new ApiVersion("1");
        
        /// <summary>
        /// Gets the version as string. This is used when building web requests.
        /// </summary>
        public string ValueAsString { get; }

        /// <inheritdoc />
        public override string ToString() => ValueAsString;

        /// <summary>
        /// Tries to parse the api version from its string representation.
        /// </summary>
        /// <param name="value">the api version as string</param>
        /// <param name="version">the api version recognized from the value</param>
        /// <returns>true if an api version could be recognized, otherwise false</returns>
        public static bool TryParse(string value, [SuppressMessage("ReSharper", "RedundantAssignment")] out ApiVersion version)
        {
            // Only the exact string of V1 is recognised; other values, including null, whitespace
            // or a leading zero such as "01", yield false.
            if (string.Equals(V1.ValueAsString, value))
            {
                version = V1;
            }
            else
            {
                version = null;
            }
            // The result follows the out value, so a new version needs only another branch
            // assigning it.
            return version != null;
        }

        /// <inheritdoc />
        public static bool operator <(ApiVersion x, ApiVersion y) => Compare(x, y) < 0;
        
        /// <inheritdoc />
        public static bool operator >(ApiVersion x, ApiVersion y) => Compare(x, y) > 0;
        
        /// <inheritdoc />
        public static bool operator ==(ApiVersion x, ApiVersion y) => Compare(x, y) == 0;

        /// <inheritdoc />
        public static bool operator !=(ApiVersion x, ApiVersion y) => Compare(x, y) != 0;
        
        /// <inheritdoc />
        public int CompareTo(ApiVersion other) => Compare(this, other);

        /// <inheritdoc />
        public bool Equals(ApiVersion other) => Compare(this, other) == 0;

        /// <inheritdoc />
        public override int GetHashCode() => ValueAsString.GetHashCode();

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // A non-version object or null gives false, never an exception.
            ApiVersion version = obj as ApiVersion;
            return version != null && Compare(this, version) == 0;
        }

        /// <summary>
        /// Private so that the known static instances are the only versions that exist.
        /// </summary>
        private ApiVersion(string value)
        {
            ValueAsString = value;
        }

        /// <summary>
        /// Null sorts before any version and two nulls are equal, so the operators and sorting
        /// accept null on either side.
        /// </summary>
        private static int Compare(ApiVersion x, ApiVersion y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }
            
            // Versions compare numerically, so "10" sorts after "9"; the difference can overflow
            // only for values near the int limits.
            return VersionAsInt(x.ValueAsString) - VersionAsInt(y.ValueAsString);
        }

        /// <summary>
        /// Int32.Parse throws on non-numeric text, which the private constructor and TryParse keep
        /// from happening for known versions.
        /// </summary>
        private static int VersionAsInt(string value) => Int32.Parse(value);
    }
}
