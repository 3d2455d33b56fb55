/*
 * Carries one active-license-key row: the owning user account, the client, the license key id, and
 * the application and product fields that identify which license is active for which application.
 * ToString renders these fields for trace logging.
 */
using System.Text;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal class ActiveLicenseKeyEntity : Entity
    {
        public long UserAccountId { get; set; }
        public long ClientId { get; set; }
        public long LicenseKeyId { get; set; }
        public string ApplicationName { get; set; }
        public int ApplicationMajorVersion { get; set; }
        public int ApplicationMinorVersion { get; set; }
        public int ApplicationCID { get; set; }
        public string VendorProductName { get; set; }
        public string ProductMode { get; set; }
        public string ProductModeData { get; set; }

        /// <summary>
        /// Lists every field except LocalId and LastModified as comma-separated name=value pairs
        /// and prints null strings as empty, e.g. "UserAccountId=3, ClientId=1, ...,
        /// ProductModeData=".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append($"UserAccountId={UserAccountId}, ");
            sb.Append($"ClientId={ClientId}, ");
            sb.Append($"LicenseKeyId={LicenseKeyId}, ");
            sb.Append($"ApplicationName={ApplicationName ?? string.Empty}, ");
            sb.Append($"ApplicationMajorVersion={ApplicationMajorVersion}, ");
            sb.Append($"ApplicationMinorVersion={ApplicationMinorVersion}, ");
            sb.Append($"ApplicationCID={ApplicationCID}, ");
            sb.Append($"VendorProductName={VendorProductName ?? string.Empty}, ");
            sb.Append($"ProductMode={ProductMode ?? string.Empty}, ");
            sb.Append($"ProductModeData={ProductModeData ?? string.Empty}");

            return sb.ToString();
        }
    }
}
