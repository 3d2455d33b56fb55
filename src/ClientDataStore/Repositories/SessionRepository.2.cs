/*
 * Maps between the Session model and SessionEntity rows. Each public method gets the connection
 * from the base Repository, runs one session command with it and the shared logger, and converts
 * any result back into Session objects. Writes flatten a session's token and identity fields into
 * a SessionDataV1 payload. Reads rebuild a Session from that payload and hand it the repository's
 * key provider. Deletes and counts pass straight through to their commands.
 */
using System;
using System.Collections.Generic;
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class SessionRepository : Repository
    {
        /// <summary>
        /// Given to every Session built on read. It is required at construction, and a null value
        /// throws ArgumentNullException.
        /// </summary>
        private readonly IKeyProvider _keyProvider;

        public SessionRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, IKeyProvider keyProvider)
            : base(repositoryProvider, logger)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        /// <summary>
        /// A null session is ignored. After the command runs, the row id and modification time it
        /// produced are copied back onto the caller's Session.
        /// </summary>
        public void AddOrUpdate(Session item)
        {
            if (item == null)
            {
                return;
            }

            // The entity is built without the session's Id, so its LocalId starts at -1; the id
            // copied back below comes from the command's result.
            var entity = ConvertToEntity(item);
            entity = AddOrUpdateSession.Execute(GetConnection(), Logger, entity);
            item.Id = entity.LocalId;
            item.LastModified = entity.LastModified;
        }

        /// <summary>
        /// Returns null when the command returns no entity, because ConvertFromEntity maps null to
        /// null.
        /// </summary>
        public Session Get(long id)
        {
            var entity = GetSession.Execute(GetConnection(), Logger, id);
            return ConvertFromEntity(entity);
        }

        public Session GetByAccountId(long userAccountId, ApiVersion version)
        {
            var entity = GetSession.Execute(GetConnection(), Logger, userAccountId, version);
            return ConvertFromEntity(entity);
        }

        public int Count()
        {
            return GetSessionCount.Execute(GetConnection(), Logger);
        }

        /// <summary>
        /// Converts each entity in the order the command yields them; if the command yields
        /// nothing, the list is empty.
        /// </summary>
        public IReadOnlyList<Session> FindAllByAccount(long userAccountId)
        {
            var results = new List<Session>();
            foreach (var entity in GetSessionList.Execute(GetConnection(), Logger, userAccountId))
            {
                results.Add(ConvertFromEntity(entity));
            }

            return results;
        }

        public void DeleteAccountSessions(long userAccountId, ApiVersion version)
        {
            Commands.DeleteAccountSessions.Execute(GetConnection(), Logger, userAccountId, version);
        }


        /// <summary>
        /// Calls the command's account-only overload, with no API version argument.
        /// </summary>
        public void DeleteAccountSessions(long userAccountId)
        {
            Commands.DeleteAccountSessions.Execute(GetConnection(), Logger, userAccountId);
        }

        public void Delete(long sessionId)
        {
            DeleteSession.Execute(GetConnection(), Logger, sessionId);
        }

        /// <summary>
        /// Copies the row id, account id, version, type and modification time from the entity, and
        /// every token, identity, refresh, region and termination field from DataV1. A null entity
        /// gives null.
        /// </summary>
        private Session? ConvertFromEntity(SessionEntity? entity)
        {
            if (entity == null)
            {
                return null;
            }

            return new Session(_keyProvider)
            {
                Id = entity.LocalId,
                AccountId = entity.UserAccountId,
                UserId = entity.DataV1.UserId,
                IdentityProvider = entity.DataV1.IdentityProvider,
                ApiVersion = entity.Version,
                LastModified = entity.LastModified,
                SessionType = entity.Type,
                SessionUuid = entity.DataV1.SessionId,
                SessionToken = entity.DataV1.SessionToken,
                AccessToken = entity.DataV1.AccessToken,
                RefreshToken = entity.DataV1.RefreshToken,
                UserHasRealIdentity = entity.DataV1.IsRealIdentity,
                IsRefreshTokenInvalid = entity.DataV1.IsRefreshTokenInvalid,
                LastRefresh = entity.DataV1.LastRefresh,
                LastLoginSuggestion = entity.DataV1.LastLoginSuggestion,
                Region = entity.DataV1.Region,
                IsSessionTerminating = entity.DataV1.IsSessionTerminating,
                SessionTerminationMessage = entity.DataV1.SessionTerminationMessage
            };
        }

        /// <summary>
        /// The inverse of ConvertFromEntity, except that Id is not copied. Every payload field goes
        /// into a new SessionDataV1, so entities built here always have DataV1 set.
        /// </summary>
        private SessionEntity? ConvertToEntity(Session? item)
        {
            if (item == null)
            {
                return null;
            }

            return new SessionEntity
            {
                UserAccountId = item.AccountId,
                Version = item.ApiVersion,
                Type = item.SessionType,
                LastModified = item.LastModified,
                DataV1 = new SessionDataV1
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
                    Region = item.Region,
                    IsSessionTerminating = item.IsSessionTerminating,
                    SessionTerminationMessage = item.SessionTerminationMessage
                }
            };
        }
    }
}
