using System.IO;
using System.Reflection;

namespace Welnodor.WebPortalClient.Models
{
    internal sealed class Client
    {
        /// <summary>
        /// Everything is stored as given; only the install path has a fallback.
        /// </summary>
        public Client(string applicationName, string applicationVersion, string clientVersion, ApiVersion apiVersion,
            string installPath = null)
        {
            ApiVersion = apiVersion;
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
            ClientVersion = clientVersion;
            // An explicit install path is kept as passed. Otherwise the full path of the entry
            // assembly's location (or of this assembly's, when there is no entry assembly) is used.
            InstallPath = installPath ?? GetInstallPath();
        }

        public long Id { get; set; }
        public ApiVersion ApiVersion { get; set; }
        public string InstallPath { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string ClientVersion { get; set; }

        private static string GetInstallPath()
        {
            return Path.GetFullPath((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
        }
    }
}
