/*
 * Stores and reads the signed API link set for each API version. Both reading and writing run
 * ApiLinksValidation over the links and their signature, using the injected key provider, before
 * anything else. EnsureSucceeded throws when that check fails, so failing links are neither
 * written nor returned. In the store, the links sit inside a DataV1 payload next to the version
 * and the signature.
 */
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.KeyProviders;

#nullable enable
namespace Welnodor.WebPortalClient.ClientDataStore.Repositories;

internal sealed class ApiResourcesRepository : Repository
{
    private readonly IKeyProvider _keyProvider;

    public ApiResourcesRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, IKeyProvider keyProvider)
        : base(repositoryProvider, logger)
    {
        _keyProvider = keyProvider;
    }

    /// <summary>
    /// Returns null when no row exists for the version. A stored row whose links fail validation
    /// throws instead of being returned.
    /// </summary>
    public ApiResources? Get(ApiVersion version)
    {
        var resourcesEntity = GetApiResources.Execute(GetConnection(), Logger, version);
        if (resourcesEntity == null)
            return null;

        //This throws if something is wrong with the links
        new ApiLinksValidation(resourcesEntity.DataV1?.Links, resourcesEntity.Signature, _keyProvider).EnsureSucceeded();

        return ConvertFromEntity(resourcesEntity);
    }

    public void AddOrUpdate(ApiResources? item)
    {
        if (item == null)
            return;

        // Validation runs before conversion, so a rejected item leaves the store unchanged.
        new ApiLinksValidation(item.Links.GetAllLinks(), item.LinksSignature, _keyProvider).EnsureSucceeded();

        var entity = ConvertToEntity(item);
        entity = AddOrUpdateApiResources.Execute(GetConnection(), Logger, entity!);
        // Only LastModified is copied back from the stored entity.
        item.LastModified = entity.LastModified;
    }

    private ApiResources? ConvertFromEntity(ApiResourcesEntity? entity)
    {
        if (entity == null)
            return null;

        var links = ApiLinks.CreateFromLinks(entity.DataV1!.Links);
        var item = new ApiResources(entity.Version, links, entity.Signature) { LastModified = entity.LastModified };
        return item;
    }

    private ApiResourcesEntity? ConvertToEntity(ApiResources? item)
    {
        if (item == null)
            return null;

        return new ApiResourcesEntity
        {
            Version = item.Version,
            Signature = item.LinksSignature,
            LastModified = item.LastModified,
            DataV1 = new ApiResourcesDataV1 { Links = item.Links.GetAllLinks() }
        };
    }
}
