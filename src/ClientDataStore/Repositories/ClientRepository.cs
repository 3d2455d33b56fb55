/*
 * Writes the running client's description (application name and version, client version, install
 * path and API version) as one row. The resulting local id is copied back onto the Client so later
 * code can refer to it. Null input is ignored.
 */
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class ClientRepository : Repository
    {
        public ClientRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger)
            : base(repositoryProvider, logger)
        {
        }

        public void AddOrUpdate(Client client)
        {
            if (client == null)
            {
                return;
            }

            var entity = new ClientEntity
            {
                ApplicationName = client.ApplicationName,
                ApplicationVersion = client.ApplicationVersion,
                ClientVersion = client.ClientVersion,
                InstallPath = client.InstallPath,
                Version = client.ApiVersion,
            };

            entity = AddOrUpdateClient.Execute(GetConnection(), Logger, entity);
            client.Id = entity.LocalId;
        }
    }
}
