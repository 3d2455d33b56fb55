/*
 * Translates between the Session domain object and SessionEntity and hands each operation to a
 * command class, using a connection from the base repository. Saving maps the session into V1
 * data, runs the upsert, and copies the stored id and write time back onto the caller's object.
 * Reads map entities back into Session objects built with the injected key provider. Null passes
 * through unchanged: a null item is ignored on save, and a null entity comes back as a null
 * session.
 */
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class SessionRepository : Repository
    {
        private readonly IKeyProvider _keyProvider;

        public SessionRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, IKeyProvider keyProvider) : base(repositoryProvider, logger)
        {
            // The key provider is required up front because every Session built on read receives
            // it.
            _keyProvider = keyProvider ?? throw new ArgumentNullException("keyProvider");
        }

        /// <summary>
        /// Adds or updates an session.
        /// </summary>
        public void AddOrUpdate(Session item)
        {
            // A null session is skipped silently rather than rejected.
            if (item == null)
            {
                return;
            }

            // The new entity has LocalId -1; the upsert locates any existing row through its ON
            // CONFLICT handling, not through item.Id.
            var itemEntity = ConvertToEntity(item);

            var updatedEntity = AddOrUpdateSession.Execute(GetConnection(), Logger, itemEntity);

            // The caller's object is updated in place, so after the call item.Id holds the row id
            // and item.LastModified the time of this write.
            item.Id = updatedEntity.LocalId;
            item.LastModified = updatedEntity.LastModified;
        }

        /// <summary>
        /// Returns a specific session or <c>null</c> if the specific session could not be found.
        /// </summary>
        public Session? Get(long id)
        {
            var entity = GetSession.Execute(GetConnection(), Logger, id);

            // A null entity converts to null, which matches the documented result for a session
            // that was not found.
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// Returns a specific session or <c>null</c> if the specific session could not be found.
        /// </summary>
        public Session? Get(long userAccountId, ApiVersion version)
        {
            // Looks the session up by account and API version, the same pair the versioned Delete
            // overload takes.
            var entity = GetSession.Execute(GetConnection(), Logger, userAccountId, version);

            return ConvertFromEntity(entity);
        }

        public int Count()
        {
            return GetSessionCount.Execute(GetConnection(), Logger);
        }

        /// <summary>
        /// Returns all sessions for the specified user account.
        /// </summary>
        public IReadOnlyList<Session> FindAllByAccount(long userAccountId)
        {
            // Each entity is converted in turn into a new list, so an empty result yields an empty
            // list rather than null.
            var entities = GetSessionList.Execute(GetConnection(), Logger, userAccountId);
            var domainItems = new List<Session>();

            foreach (var item in entities)
            {
                domainItems.Add(ConvertFromEntity(item));
            }

            return domainItems;
        }

        /// <summary>
        /// Deletes a specific session.
        /// </summary>
        public void Delete(long userAccountId, ApiVersion version)
        {
            DeleteSession.Execute(GetConnection(), Logger, userAccountId, version);
        }

        /// <summary>
        /// Deletes all sessions.
        /// </summary>
        public void Delete(long userAccountId)
        {
            DeleteSession.Execute(GetConnection(), Logger, userAccountId);
        }

        /// <summary>
        /// The ! operators only silence nullable warnings and add no runtime check, so a null field
        /// in DataV1 is copied across as null.
        /// </summary>
        private Session ConvertFromEntity(SessionEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            // Each read creates a fresh Session that carries this repository's key provider.
            return new Session(_keyProvider)
            {
                Id = entity.LocalId,
                AccountId = entity.UserAccountId,
                UserId = entity.DataV1.UserId!,
                IdentityProvider = entity.DataV1.IdentityProvider!,
                ApiVersion = entity.Version,
                LastModified = entity.LastModified,
                SessionType = entity.Type,

                SessionUuid = entity.DataV1.SessionId!,
                SessionToken = entity.DataV1.SessionToken!,
                AccessToken = entity.DataV1.AccessToken!,
                RefreshToken = entity.DataV1.RefreshToken!,
                UserHasRealIdentity = entity.DataV1.IsRealIdentity!,

                IsRefreshTokenInvalid = entity.DataV1.IsRefreshTokenInvalid!,
                LastRefresh = entity.DataV1.LastRefresh,
                LastLoginSuggestion = entity.DataV1.LastLoginSuggestion,
            };
        }

        /// <summary>
        /// Only V1 data is filled in, whatever item.ApiVersion says; AddOrUpdateSession serializes
        /// it only when the version is V1, and otherwise stores encrypted empty data.
        /// </summary>
        private SessionEntity ConvertToEntity(Session item)
        {
            if (item == null)
            {
                return null;
            }

            return new SessionEntity()
            {
                UserAccountId = item.AccountId,
                Version = item.ApiVersion,
                Type = item.SessionType,
                LastModified = item.LastModified,

                DataV1 = new SessionDataV1()
                {
                    AccessToken = item.AccessToken,
                    RefreshToken = item.RefreshToken,
                    SessionToken = item.SessionToken,
                    SessionId = item.SessionUuid,
                    UserId = item.UserId,
                    IdentityProvider = item.IdentityProvider,
                    IsRealIdentity = item.UserHasRealIdentity,
                    IsRefreshTokenInvalid = item.IsRefreshTokenInvalid,
                    LastRefresh = item.LastRefresh,
                    LastLoginSuggestion = item.LastLoginSuggestion,
                }
            };
        }
    }
}
