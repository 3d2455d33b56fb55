using System;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// API version of WPLP
    /// </summary>
    public sealed class ApiVersion : IComparable<ApiVersion>, IEquatable<ApiVersion>
    {
        /// <summary>
        /// Represents version 1 of the API
        /// </summary>
        public static ApiVersion V1 { get; } = new ApiVersion("1");
        /// <summary>
        /// String representation of this instance
        /// </summary>
        public string ValueAsString { get; }
        /// <inheritdoc/>
        public override string ToString()
        {
            return ValueAsString;
        }
        /// <summary>
        /// Tries to convert <paramref name="value"/> to an instance of <see cref="ApiVersion"/>
        /// </summary>
        /// <param name="value"><see cref="string"/> representation of the desired API version</param>
        /// <param name="version">If the method succeeds, contains the <see cref="ApiVersion"/> for the given string <paramref name="value"/>
        /// representation, else it contains null</param>
        /// <returns>true if the version was successfully parsed, false if otherwise</returns>
        public static bool TryParse(string value, out ApiVersion version)
        {
            // This is an ordinal, case-sensitive match against the only known version. null, " 1"
            // and "01" all fail. A match returns the shared V1 instance, so ReferenceEquals
            // short-circuits later comparisons.
            if(String.Equals(V1.ValueAsString, value))
            {
                version = V1;
            }
            else
            {
                version = null;
            }

            return (version is not null);
        }

        /// <summary>
        /// Checks if <paramref name="x"/> is less than <paramref name="y"/>
        /// </summary>
        /// <param name="x">Left hand side</param>
        /// <param name="y">Right hand side</param>
        /// <returns>true if so, false if otherwise</returns>
        public static bool operator <(ApiVersion x, ApiVersion y)
        {
            return (Compare(x, y) < 0);
        }
        /// <summary>
        /// Checks if <paramref name="x"/> is greater than <paramref name="y"/>
        /// </summary>
        /// <param name="x">Left hand side</param>
        /// <param name="y">Right hand side</param>
        /// <returns>true if so, false if otherwise</returns>
        public static bool operator >(ApiVersion x, ApiVersion y)
        {
            return (Compare(x, y) > 0);
        }
        /// <summary>
        /// Checks if <paramref name="x"/> is equal to <paramref name="y"/>
        /// </summary>
        /// <param name="x">Left hand side</param>
        /// <param name="y">Right hand side</param>
        /// <returns>true if so, false if otherwise</returns>
        public static bool operator ==(ApiVersion x, ApiVersion y)
        {
            return (Compare(x, y) == 0);
        }
        /// <summary>
        /// Checks if <paramref name="x"/> is not equal to <paramref name="y"/>
        /// </summary>
        /// <param name="x">Left hand side</param>
        /// <param name="y">Right hand side</param>
        /// <returns>true if so, false if otherwise</returns>
        public static bool operator !=(ApiVersion x, ApiVersion y)
        {
            return (Compare(x, y) != 0);
        }

        /// <inheritdoc cref="IComparable"/>
        public int CompareTo(ApiVersion other)
        {
            return Compare(this, other);
        }

        /// <inheritdoc cref="IEquatable{T}"/>
        public bool Equals(ApiVersion other)
        {
            return (Compare(this, other) == 0);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The hash follows the string. This agrees with equality because only one instance per
            // version string exists.
            return ValueAsString.GetHashCode();
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            ApiVersion other = obj as ApiVersion;

            // A non-ApiVersion or null argument yields false, while operator == returns true for
            // two nulls.
            return (other is not null)  && Compare(this, other) == 0;
        }


        /// <summary>
        /// The constructor is private, so every instance holds a string that int.Parse accepts, and
        /// VersionAsInt relies on that.
        /// </summary>
        private ApiVersion(string value)
        {
            ValueAsString = value;
        }

        private static int Compare(ApiVersion x, ApiVersion y)
        {
            // Two nulls compare equal, and null sorts before any version.
            if(ReferenceEquals(x, y))
            {
                return 0;
            }
            else if(x is null)
            {
                return -1;
            }
            else if(y is null)
            {
                return 1;
            }

            int versionAsInt_X = VersionAsInt(x.ValueAsString);
            int versionAsInt_Y = VersionAsInt(y.ValueAsString);

            // This is the difference of the numeric values. For example, comparing V1 with V1
            // gives 1 - 1 = 0.
            return (versionAsInt_X - versionAsInt_Y); 
        }

        private static int VersionAsInt(string value)
        {
            //No need to verify the value since it is verified when constructing API versions
            return int.Parse(value);
        }
    }
}
