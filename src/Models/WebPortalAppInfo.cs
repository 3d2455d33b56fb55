/*
 * Describes the machine and product to the web portal, keeping its license identifiers in one list
 * that mixes dongle serials with software license keys and licenses. The lookups pick the first
 * entry of a kind by prefix and length, and AddOrUpdateLicense appends new entries, first clearing
 * software license keys when a software license is added.
 */
using System.Collections.Generic;
using System.Linq;
using welnodor.Maintenance;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models
{
    [JsonObject("appInfo")]
    public class WebPortalAppInfo
    {
        /// <summary>
        /// no longer dongles, but the possibly multiple licenses (software license keys / dongle serials)
        /// </summary>
        [JsonProperty("serials")] 
        public List<string> ExtendedDongleSerialList { get; set; }

        [JsonProperty("guid")] 
        public string MachineGuid { get; set; }

        [JsonProperty("guidl")] 
        public string MachineGuidL { get; set; }

        [JsonProperty("guidh")] 
        public string MachineGuidHW { get; set; }

        [JsonProperty("guidn")] 
        public string MachineGuidN { get; set; }

        [JsonProperty("applicationBranch")] 
        public string ApplicationBranch { get; set; }
        
        [JsonProperty("vendorProductName")]
        public string VendorProductName { get; set; }

        [JsonProperty("vendorProductVersion")]
        public string VendorProductVersion { get; set; }

        [JsonProperty("productMode")] 
        public string ProductMode { get; set; }

        public LicenseCheckNetInfo NetworkInfos { get; set; }

        /// <summary>
        /// Returns the first non-empty entry matching neither software pattern, so an EX entry of
        /// any other length counts as a dongle serial; all three lookups return an empty string for
        /// a null list but null when no entry matches.
        /// </summary>
        public string GetFirstDongleLicense()
        {
            if (ExtendedDongleSerialList == null)
            {
                return string.Empty;
            }
            return ExtendedDongleSerialList.FirstOrDefault(s => !string.IsNullOrEmpty(s) && !IsSoftwareLicenseKey(s) && !IsSoftwareLicense(s));
        }        
        
        public string GetFirstSoftwareLicenseKey()
        {
            if (ExtendedDongleSerialList == null)
            {
                return string.Empty;
            }
            return ExtendedDongleSerialList.FirstOrDefault(IsSoftwareLicenseKey);
        }
        
        public string GetFirstSoftwareLicense()
        {
            if (ExtendedDongleSerialList == null)
            {
                return string.Empty;
            }
            return ExtendedDongleSerialList.FirstOrDefault(IsSoftwareLicense);
        }

        /// <summary>
        /// A software license key is an entry starting with EX and exactly 28 characters long; a
        /// software license uses the same prefix at 16 characters.
        /// </summary>
        static bool IsSoftwareLicenseKey(string s)
        {
            return !string.IsNullOrEmpty(s) && s.StartsWith("EX") && s.Length == 28;
        }
        
        static bool IsSoftwareLicense(string s)
        {
            return !string.IsNullOrEmpty(s) && s.StartsWith("EX") && s.Length == 16;
        }

        public void AddOrUpdateLicense(string license, bool isSoftwareLicense)
        {
            if (string.IsNullOrEmpty(license))
            {
                return;
            }
            if (ExtendedDongleSerialList == null)
            {
                ExtendedDongleSerialList = new List<string> { license };
                return;
            }

            // Adding a software license removes every 28-character software license key but keeps
            // older 16-character licenses; for example [dongle, 28-char key] plus a new license
            // gives [dongle, new license].
            if (isSoftwareLicense)
            {
                ExtendedDongleSerialList.RemoveAll(IsSoftwareLicenseKey);
            }

            // An entry already present is not added again; a null list is simply created holding
            // the license, skipping the removal.
            if (!ExtendedDongleSerialList.Contains(license))
            {
                ExtendedDongleSerialList.Add(license);
            }
        }
    }
}
