/*
 * Holds one registered client: API version, install path, application name and version, client
 * version and an optional last-used time.
 */
using System;

namespace Welnodor.WebPortalClient.ClientDataStore.Entities
{
    internal sealed class ClientEntity : Entity
    {
        public ApiVersion Version { get; set; }
        public string? InstallPath { get; set; }
        public string? ApplicationName { get; set; }
        public string? ApplicationVersion { get; set; }
        public string? ClientVersion { get; set; }
        public DateTimeOffset? LastUsed { get; set; }
    }
}
