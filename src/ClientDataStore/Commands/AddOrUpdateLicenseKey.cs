/*
 * Writes one license key row for a user account. If the account already holds that key, it
 * overwrites the row's timestamp and data instead of inserting. The entity's Data is serialized to
 * JSON, encrypted, and bound as a parameter of a single SQLite upsert. The statement's RETURNING
 * clause yields the row id, which is copied back onto the same entity along with the write time.
 * Serialization, encryption and database failures are each logged to usage statistics and rethrown
 * as data store exceptions, and a database failure also runs the integrity check first.
 */
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateLicenseKey
    {
        /// <summary>
        /// Execute AddOrUpdateLicenseKey command
        /// </summary>
        public static LicenseKeyEntity Execute(SQLiteConnection connection, ILogger logger, LicenseKeyEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateLicenseKey)} (UserAccountId = {entity.UserAccountId})");

            var buffer = string.Empty;
            // Taken once so that the stored LastModified and the value set on the entity are the
            // same instant.
            var now = DateTimeOffset.UtcNow;

            try
            {
                // Serializing inside the try lets a JsonException from this call reach the handler
                // below.
                buffer = Json.ToString(entity.Data);

                using (var command = connection.CreateCommand())
                {
                    // With no conflict target, DO UPDATE fires on any uniqueness clash. In
                    // LicenseKeys that is UNIQUE(UserAccountId, Key), so a second save of the same
                    // key for the same account updates that row, and RETURNING gives its existing
                    // Id rather than a new one.
                    command.CommandText = $"INSERT INTO {SQLiteSchema.LicenseKeys.TableName} " +
                                          $"({SQLiteSchema.LicenseKeys.UserAccountId}, {SQLiteSchema.LicenseKeys.Key}, {SQLiteSchema.LicenseKeys.LastModified}, {SQLiteSchema.LicenseKeys.Data}) " +
                                          $"  VALUES ($userAccounts_id, $key, $lastModified, $data) " +
                                          $"ON CONFLICT DO UPDATE SET " +
                                          $"  {SQLiteSchema.LicenseKeys.LastModified}=$lastModified, " +
                                          $"  {SQLiteSchema.LicenseKeys.Data}=$data " +
                                          $"RETURNING {SQLiteSchema.LicenseKeys.Id};";
                    // Parameter names are built from the schema's column names, so they bind only
                    // while those names match the $ placeholders written in the SQL text.
                    command.Parameters.AddWithValue($"${SQLiteSchema.LicenseKeys.UserAccountId}", entity.UserAccountId);
                    command.Parameters.AddWithValue($"${SQLiteSchema.LicenseKeys.Key}", entity.Key);
                    command.Parameters.AddWithValue($"${SQLiteSchema.LicenseKeys.LastModified}", Timestamp.ToDB(now));
                    command.Parameters.AddWithValue($"${SQLiteSchema.LicenseKeys.Data}", Encryption.Encrypt(buffer));

                    // RETURNING yields one row per upsert here, so ExecuteScalar returns the Id
                    // whether the row was inserted or updated.
                    entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
                    entity.LastModified = now;

                    return entity;
                }
            }
            catch (JsonException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeLicenseKeyData");

                throw new DataStoreException($"Failed to serialize license key data.", ex);
            }
            catch (CryptographicException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");

                // HResult is printed in hexadecimal; an HResult of -1, for example, appears as
                // 0xFFFFFFFF.
                throw new DataStoreEncryptionFailedException($"Failed to encrypt license key data. (Win32-Error-Code=0x{ex.HResult.ToString("X")})", ex);
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteLicenseKey");

                // Runs before the throw, so a failed write also triggers a database integrity
                // check.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

                throw new DataStoreException($"Failed to insert or replace a license key entry.", ex);
            }
        }
    }
}
