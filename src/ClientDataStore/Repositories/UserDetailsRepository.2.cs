/*
 * Moves user-details records between the UserDetails model and UserDetailsEntity. Reads look up by
 * user account and API version. Writes flatten the profile fields into a UserDetailsDataV1 payload
 * before the add-or-update command runs. Deletes go straight to the delete command, with or
 * without a version. Each call takes its connection from the base Repository.
 */
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class UserDetailsRepository : Repository
    {
        public UserDetailsRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger)
            : base(repositoryProvider, logger)
        {
        }



        /// <summary>
        /// Returns null when the command yields no entity.
        /// </summary>
        public UserDetails? Get(long userAccountId, ApiVersion version)
        {
            var entity = GetUserDetails.Execute(GetConnection(), Logger, userAccountId, version);
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// A null item is ignored; otherwise the command's row id and modification time are copied
        /// back onto the caller's object.
        /// </summary>
        public void AddOrUpdate(UserDetails item)
        {
            if (item == null)
            {
                return;
            }

            var entity = ConvertToEntity(item);
            entity = AddOrUpdateUserDetails.Execute(GetConnection(), Logger, entity);
            item.Id = entity.LocalId;
            item.LastModified = entity.LastModified;
        }

        /// <summary>
        /// Passes only the account id, using the command's overload without a version.
        /// </summary>
        public void Delete(long userAccountId)
        {
            DeleteUserDetails.Execute(GetConnection(), Logger, userAccountId);
        }

        public void Delete(long userAccountId, ApiVersion version)
        {
            DeleteUserDetails.Execute(GetConnection(), Logger, userAccountId, version);
        }

        /// <summary>
        /// Id is not copied, so the entity's LocalId starts at -1; all profile fields go into a new
        /// payload.
        /// </summary>
        private UserDetailsEntity? ConvertToEntity(UserDetails? item)
        {
            if (item == null)
            {
                return null;
            }

            return new UserDetailsEntity
            {
                UserAccountId = item.AccountId,
                Version = item.ApiVersion,
                LastModified = item.LastModified,
                DataV1 = new UserDetailsDataV1
                {
                    ExternalUserId = item.ExternalUserId,
                    Title = item.Title,
                    UserType = item.UserType,
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    EMailAddress = item.EMailAddress,
                    PreferredLanguage = item.PreferredLanguage,
                    IsEnabled = item.IsEnabled
                }
            };
        }

        /// <summary>
        /// Copies id, account, version and time from the entity and every profile field from
        /// DataV1; a null entity maps to null.
        /// </summary>
        private UserDetails? ConvertFromEntity(UserDetailsEntity? entity)
        {
            if (entity == null)
            {
                return null;
            }

            return new UserDetails
            {
                Id = entity.LocalId,
                AccountId = entity.UserAccountId,
                ApiVersion = entity.Version,
                LastModified = entity.LastModified,
                ExternalUserId = entity.DataV1.ExternalUserId,
                Title = entity.DataV1.Title,
                UserType = entity.DataV1.UserType,
                FirstName = entity.DataV1.FirstName,
                LastName = entity.DataV1.LastName,
                EMailAddress = entity.DataV1.EMailAddress,
                PreferredLanguage = entity.DataV1.PreferredLanguage,
                IsEnabled = entity.DataV1.IsEnabled
            };
        }

    }
}
