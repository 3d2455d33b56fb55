/*
 * Stores user details per account and API version, with the personal, owner, customer and expiry
 * fields in a DataV1 payload, and maps them to and from the UserDetails model. AccountRepository
 * sets AccountId before calling AddOrUpdate and reads details for the current API version through
 * Get. Unlike the other converters here, the local id travels in both directions, so an existing
 * row's id is sent along on update.
 */
using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class UserDetailsRepository : Repository
    {
        public UserDetailsRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger) :
            base(repositoryProvider, logger)
        {
        }

        /// <summary>
        /// Returns null when the command yields no entity.
        /// </summary>
        public UserDetails Get(long accountId, ApiVersion version)
        {
            var entity = GetUserDetails.Execute(GetConnection(), Logger, accountId, version);
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// Null is ignored. The stored id and timestamp are copied back, so the first write gives
        /// item its local id.
        /// </summary>
        public void AddOrUpdate(UserDetails item)
        {
            if (item == null)
            {
                return;
            }

            var entity = ConvertToEntity(item);
            entity = AddOrUpdateUserDetails.Execute(GetConnection(), Logger, entity);
            item.LocalId = entity.LocalId;
            item.LastModified = entity.LastModified;
        }

        /// <summary>
        /// A row without DataV1 yields details with only the ids, version and LastModified set.
        /// </summary>
        private UserDetails ConvertFromEntity(UserDetailsEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            var item = new UserDetails(entity.LocalId, entity.AccountId, entity.Version)
            {
                LastModified = entity.LastModified
            };

            if (entity.DataV1 != null)
            {
                item.FirstName = entity.DataV1.FirstName;
                item.LastName = entity.DataV1.LastName;
                item.EmailAddress = entity.DataV1.Email;
                item.OwnerId = entity.DataV1.OwnerId;
                item.OwnerName = entity.DataV1.OwnerName;
                item.CustomerId = entity.DataV1.CustomerId;
                item.CustomerName = entity.DataV1.CustomerName;
                item.ComputerNumber = entity.DataV1.ComputerNumber;
                // GetValueOrDefault maps a stored null to false, so a missing value and an
                // explicit false read back the same.
                item.CanManageUsers = entity.DataV1.CanManageUsers.GetValueOrDefault();
                item.SupportExpirationDate = entity.DataV1.SupportExpirationDate;
                item.SubscriptionExpirationDate = entity.DataV1.SubscriptionExpirationDate;
            }

            return item;
        }

        private UserDetailsEntity ConvertToEntity(UserDetails item)
        {
            if (item == null)
            {
                return null;
            }

            var entity = new UserDetailsEntity
            {
                LocalId = item.LocalId,
                AccountId = item.AccountId,
                Version = item.ApiVersion,
                LastModified = item.LastModified,
                DataV1 = new UserDetailsDataV1()
                {
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    Email = item.EmailAddress,
                    OwnerId = item.OwnerId,
                    OwnerName = item.OwnerName,
                    CustomerId = item.CustomerId,
                    CustomerName = item.CustomerName,
                    ComputerNumber = item.ComputerNumber,
                    CanManageUsers = item.CanManageUsers,
                    SupportExpirationDate = item.SupportExpirationDate,
                    SubscriptionExpirationDate = item.SubscriptionExpirationDate
                }
            };

            return entity;
        }
    }
}
