/*
 * Saves the API resource links for one API version. The V1 payload is serialized to JSON,
 * encrypted, and written with the version string, signature and current time through REPLACE INTO,
 * which deletes any row that conflicts on a unique key and inserts the new one. The entity's
 * LastModified is set to the stored time, and the same instance is returned.
 */
using System;
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class AddOrUpdateApiResources
    {
        public static ApiResourcesEntity Execute(SQLiteConnection connection, ILogger logger, ApiResourcesEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection);
            Verify.EnsureArgumentNotNull(logger);
            Verify.EnsureArgumentNotNull(entity);

            logger.Trace($"{nameof(AddOrUpdateApiResources)} (ApiVersion = {entity.Version}).");

            // For any version other than V1 the payload stays empty, so an encrypted empty string
            // is stored in links.
            var data = string.Empty;
            var lastModified = DateTimeOffset.UtcNow;
            if (entity.Version == ApiVersion.V1)
            {
                data = Json.ToString(entity.DataV1);
            }
            try
            {
                // REPLACE rewrites every listed column of a conflicting row. No row id is read
                // back, so the entity's LocalId is left as it was.
                const string sqlInsertOrReplace =
                    "REPLACE INTO ApiResources "
                    + "(apiVersion, links, signature, lastModified) "
                    + "VALUES ($apiVersion, $links, $signature, $lastModified);";
                using var command = connection.CreateCommand();
                command.CommandText = sqlInsertOrReplace;
                command.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
                command.Parameters.AddWithValue("$links", Encryption.Encrypt(data));
                // A null signature is stored as an empty string rather than NULL.
                command.Parameters.AddWithValue("$signature", entity.Signature ?? string.Empty);
                command.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));
                command.ExecuteNonQuery();
                entity.LastModified = lastModified;
                return entity;
            }
            catch (JsonException jsonEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeApiResources");
                throw new DataStoreException("Failed to serialize api-resources.", jsonEx);
            }
            catch (System.Security.Cryptography.CryptographicException cryptEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
                throw new DataStoreEncryptionFailedException($"Failed to encrypt api-resources. (Win32-Error-Code=0x{cryptEx.HResult:X})", cryptEx);
            }
            catch (SQLiteException sqlEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteApiRes");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert or replace an api-resources entry.", sqlEx);
            }
        }
    }
}
