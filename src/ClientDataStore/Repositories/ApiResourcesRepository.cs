/*
 * Stores the API link set for each API version together with its signature. The links and
 * signature are checked with ApiLinksValidation and the injected key provider in both directions:
 * when a row is read back and before a row is written. Links are kept in the entity's DataV1
 * payload and rebuilt into ApiLinks on read.
 */
using System;

using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class ApiResourcesRepository : Repository
    {
        private readonly IKeyProvider _keyProvider;

        public ApiResourcesRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, IKeyProvider keyProvider)
            : base(repositoryProvider, logger)
        {
            _keyProvider = keyProvider;
        }

        /// <summary>
        /// Returns null when the command yields no entity. Otherwise the stored links and signature
        /// go through EnsureSucceeded before the entity is converted and returned.
        /// </summary>
        public ApiResources Get(ApiVersion version)
        {
            var entity = GetApiResources.Execute(GetConnection(), Logger, version);
            if (entity == null)
            {
                return null;
            }

            var signatureValidation = new ApiLinksValidation(entity.DataV1?.Links, entity.Signature, _keyProvider);
            signatureValidation.EnsureSucceeded();
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// Null is ignored. The validation object is built first, but EnsureSucceeded runs after
        /// conversion and before the write, so the database call comes only after the signature
        /// check. LastModified from the stored row is then copied back onto item.
        /// </summary>
        public void AddOrUpdate(ApiResources item)
        {
            if (item == null)
            {
                return;
            }

            var signatureValidation = new ApiLinksValidation(item.Links.GetAllLinks(), item.LinksSignature, _keyProvider);
            var entity = ConvertToEntity(item);

            signatureValidation.EnsureSucceeded();

            entity = AddOrUpdateApiResources.Execute(GetConnection(), Logger, entity);
            item.LastModified = entity.LastModified;
        }

        /// <summary>
        /// Reads DataV1.Links directly, so the payload is expected to be present here.
        /// </summary>
        private ApiResources ConvertFromEntity(ApiResourcesEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            var links = ApiLinks.CreateFromLinks(entity.DataV1.Links);
            return new ApiResources(entity.Version, links, entity.Signature)
            {
                LastModified = entity.LastModified
            };
        }

        private ApiResourcesEntity ConvertToEntity(ApiResources item)
        {
            if (item == null)
            {
                return null;
            }

            return new ApiResourcesEntity
            {
                Version = item.Version,
                Signature = item.LinksSignature,
                LastModified = item.LastModified,
                DataV1 = new ApiResourcesDataV1
                {
                    Links = item.Links.GetAllLinks()
                }
            };
        }
    }
}
