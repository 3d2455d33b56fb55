/*
 * Stores signed API link sets as sessions, looked up by account and API version, inside a DataV1
 * payload. Writes first pass the links and signature through ApiLinksValidation.EnsureSucceeded
 * with the injected key provider; reads do not. FindAllByAccount returns every version, which
 * AccountRepository splits into the current session and legacy ones. GetTotalSessionProgress
 * summarizes task completion across the legacy list.
 */
using System.Collections.Generic;
using System.Linq;

using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class SessionRepository : Repository
    {
        private readonly IKeyProvider _keyProvider;

        public SessionRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, IKeyProvider keyProvider)
            : base(repositoryProvider, logger)
        {
            _keyProvider = keyProvider;
        }

        public Session Get(long accountId, ApiVersion version)
        {
            var entity = GetSession.Execute(GetConnection(), Logger, accountId, version);
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// Sums tasks over all legacy sessions, counting a missing payload or task list as zero,
        /// and returns null when the total is not positive. The percentage uses integer division
        /// and is truncated: 3 done of 8 gives 300 / 8 = 37.
        /// </summary>
        public decimal? GetTotalSessionProgress(long accountId)
        {
            var legacySessions = GetLegacySessionList.Execute(GetConnection(), Logger, accountId);
            int totalTasks = legacySessions.Sum(s => s.DataV1?.Tasks?.Count ?? 0);
            if (totalTasks <= 0)
            {
                return null;
            }

            int totalDone = legacySessions.Sum(s => s.DataV1?.Tasks?.Count(t => t.IsDone) ?? 0);
            return totalDone * 100 / totalTasks;
        }

        public IReadOnlyList<Session> FindAllByAccount(long accountId)
        {
            var result = new List<Session>();
            var entities = FindSession.Execute(GetConnection(), Logger, accountId);
            foreach (var entity in entities)
            {
                result.Add(ConvertFromEntity(entity));
            }
            return result;
        }

        /// <summary>
        /// The signature check comes before conversion and the write. Status and LastModified are
        /// taken from the stored entity, so the database's values replace what the caller set. The
        /// result is true only for a positive local id.
        /// </summary>
        public bool AddOrUpdate(Session item)
        {
            var signatureValidation = new ApiLinksValidation(item.Links.GetAllLinks(), item.LinksSignature, _keyProvider);
            signatureValidation.EnsureSucceeded();

            var entity = ConvertToEntity(item);
            SessionEntity dbEntity = AddOrUpdateSession.Execute(GetConnection(), Logger, entity);

            item.Status = dbEntity.Status;
            item.LastModified = dbEntity.LastModified;
            return dbEntity.HasLocalId && dbEntity.LocalId > 0;
        }

        /// <summary>
        /// True only when the command reports exactly one deleted row.
        /// </summary>
        public bool Delete(long accountId, ApiVersion version)
        {
            var result = DeleteSession.Execute(GetConnection(), Logger, accountId, version);
            return result == 1;
        }

        /// <summary>
        /// Links are rebuilt from DataV1, which is read without a null check.
        /// </summary>
        private Session ConvertFromEntity(SessionEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            var links = ApiLinks.CreateFromLinks(entity.DataV1.Links);
            var item = new Session(entity.AccountId, entity.Version, links, entity.Signature)
            {
                Status = entity.Status,
                LastModified = entity.LastModified
            };

            return item;
        }

        /// <summary>
        /// Carries no local id; ApiVersion maps to Version and the account id to UserAccountId.
        /// </summary>
        private SessionEntity ConvertToEntity(Session item)
        {
            if (item == null)
            {
                return null;
            }

            var entity = new SessionEntity
            {
                UserAccountId = item.AccountId,
                Version = item.ApiVersion,
                Status = item.Status,
                Signature = item.LinksSignature,
                LastModified = item.LastModified,
                DataV1 = new SessionDataV1
                {
                    Links = item.Links.GetAllLinks()
                }
            };
            return entity;
        }
    }
}
