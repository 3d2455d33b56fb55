using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories;

/// <summary>
/// A class containing operations to perform in the 'Client' table.
/// </summary>
internal sealed class ClientRepository
    : Repository
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ClientRepository"/> class,
    /// using the provided <paramref name="repositoryProvider"/>
    /// and the provided <paramref name="logger"/>.
    /// </summary>
    /// <param name="repositoryProvider">The <see cref="SQLiteRepositoryProvider"/>.</param>
    /// <param name="logger">The logger.</param>
    public ClientRepository(
        SQLiteRepositoryProvider repositoryProvider,
        ILogger logger)
        : base(repositoryProvider, logger)
    {
    }

    /// <summary>
    /// Add or update the provided <paramref name="client"/>.
    /// </summary>
    /// <param name="client">The client to add or update.</param>
    public void AddOrUpdate(Client client)
    {
        // A null client is ignored: nothing is written and no id is set.
        if (client is null)
        {
            return;
        }

        // The client's ApiVersion is stored in the entity's Version field.
        var entity = new ClientEntity
        {
            ApplicationName = client.ApplicationName,
            ApplicationVersion = client.ApplicationVersion,
            ClientVersion = client.ClientVersion,
            InstallPath = client.InstallPath,
            Version = client.ApiVersion
        };

        // The returned entity, not the one built above, carries the LocalId, so the variable is
        // reassigned before reading it.
        entity = AddOrUpdateClient.Execute(GetConnection(), Logger, entity);
        // This writes the stored row's id back onto the caller's client object.
        client.Id = entity.LocalId;
    }
}
