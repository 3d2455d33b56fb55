// Stand-in for the host's welnodor.Maintenance library: the network information sent with the app info.
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace welnodor.Maintenance
{
    public class LicenseCheckNetInfo
    {
        [JsonProperty("interfaces")]
        public List<NetInterfaceInfo> Interfaces { get; set; } = new();

        /// <summary>Reads this machine's network interfaces that are up.</summary>
        public static bool TryCreate(out LicenseCheckNetInfo? info, out Exception? exception)
        {
            try
            {
                info = new LicenseCheckNetInfo
                {
                    Interfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(i => i.OperationalStatus == OperationalStatus.Up)
                        .Select(i => new NetInterfaceInfo
                        {
                            Name = i.Name,
                            Type = i.NetworkInterfaceType.ToString(),
                            MacAddress = i.GetPhysicalAddress().ToString(),
                            Addresses = i.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToList()
                        })
                        .ToList()
                };
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                info = null;
                exception = e;
                return false;
            }
        }
    }

    public class NetInterfaceInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("type")]
        public string Type { get; set; } = "";

        [JsonProperty("mac")]
        public string MacAddress { get; set; } = "";

        [JsonProperty("addresses")]
        public List<string> Addresses { get; set; } = new();
    }
}
