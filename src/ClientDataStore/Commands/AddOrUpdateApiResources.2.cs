/*
 * Writes an API resources entity into ApiResources with REPLACE INTO, so a row that collides with
 * an existing one on a unique constraint is deleted and replaced instead of raising an error. The
 * link data is serialized to JSON only for version V1, and it is always passed through
 * Encryption.Encrypt before storage. The signature and a UTC write time go into plain columns. On
 * success the same entity instance is returned with LastModified set. Failures are counted in
 * usage statistics and rethrown as data store exceptions.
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
    internal static class AddOrUpdateApiResources
    {
        public static ApiResourcesEntity Execute(
            SQLiteConnection connection,
            ILogger logger,
            ApiResourcesEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(entity, nameof(entity));

            logger.Trace($"{nameof(AddOrUpdateApiResources)} (ApiVersion = {entity.Version}).");

            // Stays empty for any version other than V1, so those versions store the encryption of
            // an empty string.
            string? dataAsString = string.Empty;
            // Taken once, so the stored column and the returned entity carry the identical value.
            DateTimeOffset lastModified = DateTimeOffset.UtcNow;

            if (entity.Version == ApiVersion.V1)
            {
                dataAsString = Json.ToString(entity.DataV1);
            }

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText =
                        @"REPLACE INTO ApiResources (apiVersion, links, signature, lastModified) VALUES ($apiVersion, $links, $signature, $lastModified);";

                    cmd.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
                    cmd.Parameters.AddWithValue("$links", Encryption.Encrypt(dataAsString));
                    // A null signature is stored as an empty string rather than as NULL.
                    cmd.Parameters.AddWithValue("$signature", entity.Signature ?? string.Empty);
                    cmd.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));

                    cmd.ExecuteNonQuery();
                }

                // Set only after ExecuteNonQuery succeeds. No id is read back, so LocalId keeps
                // whatever value the caller gave it.
                entity.LastModified = lastModified;

                return entity;
            }
            catch (JsonException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeApiResources");
                throw new DataStoreException(
                    "Failed to serialize api-resources.",
                    e);
            }
            catch (CryptographicException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
                throw new DataStoreEncryptionFailedException(
                    string.Format(
                        "Failed to encrypt api-resources. (Win32-Error-Code=0x{0})",
                        e.HResult.ToString("X")),
                    e);
            }
            catch (SQLiteException e)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteApiRes");
                // SQLite failures trigger an integrity check on this connection before being
                // rethrown.
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException(
                    "Failed to insert or replace an api-resources entry.",
                    e);
            }
        }
    }
}
