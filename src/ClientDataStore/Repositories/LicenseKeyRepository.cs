/*
 * Persists license keys per account, with the license, expiry, comment and an optional token
 * stored inside a Data payload. It also records which key is active for a given account, client
 * and application context. Reading a row rebuilds the token with the injected
 * LicenseTokenValidationHandler, which the constructor requires. AddOrUpdateActiveLicenseKey
 * refers to a key by its local id, so the key must have gone through AddOrUpdate first, which
 * writes that id back onto the model.
 */
using System;
using System.Collections.Generic;

using Welnodor.WebPortalClient.ClientDataStore.Commands;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.ClientDataStore.Repositories
{
    internal sealed class LicenseKeyRepository : Repository
    {
        private readonly LicenseTokenValidationHandler _licenseTokenValidationHandler;

        public LicenseKeyRepository(SQLiteRepositoryProvider repositoryProvider, ILogger logger, LicenseTokenValidationHandler licenseTokenValidationHandler)
            : base(repositoryProvider, logger)
        {
            // Required because ConvertFromEntity hands it to every LicenseToken it creates.
            _licenseTokenValidationHandler = licenseTokenValidationHandler ?? throw new ArgumentNullException(nameof(licenseTokenValidationHandler));
        }

        /// <summary>
        /// Null is ignored. The stored row's id and timestamp are copied back onto item, and that
        /// id is what later lets the key be made active.
        /// </summary>
        public void AddOrUpdate(LicenseKey item)
        {
            if (item == null)
            {
                return;
            }

            var entity = ConvertToEntity(item);
            entity = AddOrUpdateLicenseKey.Execute(GetConnection(), Logger, entity);

            item.Id = entity.LocalId;
            item.LastModified = entity.LastModified;
        }

        public LicenseKey Get(long id)
        {
            var entity = GetLicenseKey.Execute(GetConnection(), Logger, id);
            return ConvertFromEntity(entity);
        }

        /// <summary>
        /// Looks the key up by its key string rather than by its local id.
        /// </summary>
        public LicenseKey Get(string key)
        {
            var entity = GetLicenseKey.Execute(GetConnection(), Logger, key);
            return ConvertFromEntity(entity);
        }

        public IReadOnlyList<LicenseKey> GetAll()
        {
            var result = new List<LicenseKey>();
            var entities = GetLicenseKeyList.Execute(GetConnection(), Logger);
            foreach (var entity in entities)
            {
                result.Add(ConvertFromEntity(entity));
            }

            return result;
        }

        public IReadOnlyList<LicenseKey> FindAllByAccount(long userAccountId)
        {
            var result = new List<LicenseKey>();
            var entities = FindLicenseKey.Execute(GetConnection(), Logger, userAccountId);
            foreach (var entity in entities)
            {
                result.Add(ConvertFromEntity(entity));
            }

            return result;
        }

        /// <summary>
        /// True only when the command reports exactly one affected row; zero or any other count
        /// gives false.
        /// </summary>
        public bool Delete(long id)
        {
            return DeleteLicenseKey.Execute(GetConnection(), Logger, id) == 1;
        }

        /// <summary>
        /// Returns the row count the command reports as removed.
        /// </summary>
        public int DeleteAllForAccount(long accountId)
        {
            return DeleteLicenseKeysForAccount.Execute(GetConnection(), Logger, accountId);
        }

        /// <summary>
        /// Every check below runs before anything is written and throws instead of returning false.
        /// False is returned only when the stored active-key entity lacks a positive local id. The
        /// context checks matter because ConvertToActiveLicenseKeyEntity reads ClientId.Value,
        /// ApplicationVersion.Major and Minor, and ApplicationCID.Value directly.
        /// </summary>
        public bool AddOrUpdateActiveLicenseKey(long accountId, SoftwareLicenseContext context, LicenseKey licenseKey)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (licenseKey == null)
            {
                throw new ArgumentNullException(nameof(licenseKey));
            }

            // An Id of -1 marks a key that has not been stored yet, as the exception message
            // states.
            if (licenseKey.Id == -1)
            {
                throw new ArgumentException($"Can't use license key '{licenseKey.Key}' as active license key, because it hasn't yet been written to the local database.", nameof(licenseKey));
            }

            // A key can only be made active for the account that owns it.
            if (licenseKey.AccountId != accountId)
            {
                throw new ArgumentException($"Can't use License key '{licenseKey.Key}' as active license key for account {accountId}, because it belongs to account {licenseKey.AccountId}.", nameof(licenseKey));
            }

            if (context.ClientId == null)
            {
                throw new ArgumentException("ClientId can't be null.", nameof(context));
            }

            if (string.IsNullOrEmpty(context.ApplicationName))
            {
                throw new ArgumentException("ApplicationName can't be null or empty.", nameof(context));
            }

            if (context.ApplicationVersion == null)
            {
                throw new ArgumentException("ApplicationVersion can't be null.", nameof(context));
            }

            if (context.ApplicationCID == null)
            {
                throw new ArgumentException("ApplicationCID can't be null.", nameof(context));
            }

            if (string.IsNullOrEmpty(context.VendorProductName))
            {
                throw new ArgumentException("VendorProductName can't be null or empty.", nameof(context));
            }

            var entity = ConvertToActiveLicenseKeyEntity(accountId, context, licenseKey);
            // The Commands prefix is needed because this method has the same name as the command
            // type, so the unqualified name would resolve to the method.
            entity = Commands.AddOrUpdateActiveLicenseKey.Execute(GetConnection(), Logger, entity);

            return entity.HasLocalId && entity.LocalId > 0;
        }

        public LicenseKey GetActiveLicenseKey(long accountId, SoftwareLicenseContext context)
        {
            // The whole context is passed to the command, which decides how it is matched; a
            // missing entity gives null.
            var entity = Commands.GetActiveLicenseKey.Execute(GetConnection(), Logger, accountId, context);
            if (entity != null)
            {
                return ConvertFromEntity(entity);
            }

            return null;
        }

        /// <summary>
        /// When Data is null, the key gets no license, token or dates. A token is built only from a
        /// non-empty stored JWT string, with the validation handler attached.
        /// </summary>
        private LicenseKey ConvertFromEntity(LicenseKeyEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            License license = null;
            LicenseToken token = null;
            DateTimeOffset? expires = default;
            DateTimeOffset? lastRefresh = default;
            // Defaults to an empty string, so a row without Data still yields a non-null comment;
            // a Data payload can still supply null.
            string comment = "";

            if (entity.Data != null)
            {
                license = entity.Data.License;
                expires = entity.Data.Expires;
                comment = entity.Data.Comment;
                lastRefresh = entity.Data.LastRefresh;

                if (!string.IsNullOrEmpty(entity.Data.LicenseToken))
                {
                    token = new LicenseToken(entity.Data.LicenseToken, _licenseTokenValidationHandler);
                }
            }

            var item = new LicenseKey(entity.LocalId, entity.UserAccountId, entity.Key, license)
            {
                Token = token,
                LastRefresh = lastRefresh,
                Expires = expires,
                Comment = comment,
                LastModified = entity.LastModified
            };

            return item;
        }

        /// <summary>
        /// The local id is not copied into the entity. LastRefresh is stored only together with a
        /// token, so a key without a token is written with no refresh time.
        /// </summary>
        private LicenseKeyEntity ConvertToEntity(LicenseKey item)
        {
            if (item == null)
            {
                return null;
            }

            var data = new LicenseKeyData();
            data.License = item.License;
            data.Expires = item.Expires;
            data.Comment = item.Comment;
            if (item.HasToken)
            {
                // If we don't have a valid token, then we don't want to save it.
                data.LicenseToken = item.Token.Jwt;
                data.LastRefresh = item.LastRefresh;
            }

            var entity = new LicenseKeyEntity
            {
                UserAccountId = item.AccountId,
                Key = item.Key,
                LastModified = item.LastModified,
                Data = data
            };

            return entity;
        }

        /// <summary>
        /// Splits ApplicationVersion into separate major and minor values, so build and revision
        /// are not kept. Product-mode data is turned into a string through the context. The null
        /// checks in AddOrUpdateActiveLicenseKey are what keep the .Value reads here from throwing.
        /// </summary>
        private ActiveLicenseKeyEntity ConvertToActiveLicenseKeyEntity(long accountId, SoftwareLicenseContext context, LicenseKey licenseKey)
        {
            var entity = new ActiveLicenseKeyEntity
            {
                UserAccountId = accountId,
                ClientId = context.ClientId.Value,
                LicenseKeyId = licenseKey.Id,
                ApplicationName = context.ApplicationName,
                ApplicationMajorVersion = context.ApplicationVersion.Major,
                ApplicationMinorVersion = context.ApplicationVersion.Minor,
                ApplicationCID = context.ApplicationCID.Value,
                VendorProductName = context.VendorProductName,
                ProductMode = context.ProductMode,
                ProductModeData = context.GetProductModeDataAsString()
            };

            return entity;
        }
    }
}
