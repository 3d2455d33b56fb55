/*
 * Reads the cached API resources for one API version: an encrypted links blob, a signature and a
 * last-modified time. The blob is decrypted before the version is inspected, and only for version
 * 1 is its JSON parsed into DataV1. JSON, decryption and SQLite failures each get a distinct usage
 * statistic and are rethrown as data-store exceptions.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetApiResources
{
    public static ApiResourcesEntity Execute(
        SQLiteConnection connection, ILogger logger, ApiVersion version)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        Verify.EnsureArgumentNotNull(version, nameof(version));
        logger.Trace($"{nameof(GetApiResources)} (ApiVersion = {version}).");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT links, signature, lastModified FROM ApiResources WHERE apiVersion=$apiVersion";
            command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);
            using var reader = command.ExecuteReader();
            // A version with no cached row returns null after a debug log instead of throwing.
            if (!reader.Read())
            {
                logger.Debug($"No api-resources found for api-version {version}.");
                return null;
            }

            // Decryption runs for every version, so a corrupt blob throws CryptographicException
            // even when the version would not be parsed.
            var data = Encryption.Decrypt(reader.GetBlobAsByteArray(0));
            
            // The signature column may be NULL, and the value is then kept as null.
            var signature = reader.GetStringOrNull(1);

            // The stored integer goes through Timestamp.FromDB, the same conversion the other
            // commands use for their time columns.
            var lastModified = Timestamp.FromDB(reader.GetInt64(2));

            var entity = new ApiResourcesEntity
            {
                Signature = signature,
                Version = version,

                LastModified = lastModified,
            };

            if (version == ApiVersion.V1)
            {
                entity.DataV1 = Json.Parse<ApiResourcesDataV1>(data);
            }
            else
            {
                // Any other version still returns an entity with Signature, Version and
                // LastModified set but with DataV1 left unset.
                logger.Warn($"Failed to read api-resources data due to an unsupported api-version '{version}'.");
            }

            return entity;
        }
        catch (JsonException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeApiResources");
            throw new DataStoreException("Failed to deserialize api-resources.", ex);
        }
        catch (CryptographicException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            throw new DataStoreDecryptionFailedException("Failed to decrypt api-resources. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadApiRes");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read api-resources entry.", ex);
        }
    }
}
