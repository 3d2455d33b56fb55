/*
 * Loads the cached API resource record for one API version. It decrypts the links blob, reads the
 * signature and modification time, and parses the JSON into V1 data when the version is V1. A
 * missing row throws instead of returning null. JSON, decryption and SQLite failures each get
 * their own statistics key and exception type.
 */
using System.Data.SQLite;

using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class GetApiResources
   {
      public static ApiResourcesEntity Execute(SQLiteConnection connection, ILogger logger, ApiVersion version)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));
         Verify.EnsureArgumentNotNull(version, nameof(version));

         logger.Trace($"{nameof(GetApiResources)} (ApiVersion = {version}).");

         const string SQLClientSelectCommand = @"SELECT links, signature, lastModified
FROM ApiResources
WHERE apiVersion=$apiVersion";

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLClientSelectCommand;
               command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

               using (SQLiteDataReader reader = command.ExecuteReader())
               {
                  // An absent row is treated as an error, unlike GetActiveUserAccount, which
                  // returns null.
                  if (!reader.Read())
                  {
                     logger.Debug($"No api-resources found for api-version {version}.");
                     // The exception carries a null inner exception because no lower-level failure
                     // caused it.
                     throw new DataStoreException($"api-resources do not exist for api-version {version}.", null);
                  }

                  // Decryption happens before any JSON parsing. A decryption failure therefore
                  // reaches the CryptographicException handler, not the JSON one.
                  string dataStr = Encryption.Decrypt(reader.GetBlobAsByteArray(0));
                  string signature = reader.GetStringOrNull(1);
                  // The stored integer timestamp is converted back through Timestamp.FromDB, the
                  // counterpart of the Timestamp.ToDB call used on write.
                  var lastModified = Timestamp.FromDB(reader.GetInt64(2));

                  var entity = new ApiResourcesEntity
                  {
                     Signature = signature,
                     Version = version,
                     LastModified = lastModified
                  };

                  // For any version other than V1, DataV1 stays unset and the entity still returns
                  // with its signature, version and timestamp after a warning.
                  if (version == ApiVersion.V1)
                  {
                     entity.DataV1 = Json.Parse<ApiResourcesDataV1>(dataStr);
                  }
                  else
                  {
                     logger.Warn($"Failed to read api-resources data due to an unsupported api-version '{version}'.");
                  }

                  return entity;
               }
            }
         }
         catch (JsonException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeApiResources");
            throw new DataStoreException("Failed to deserialize api-resources.", exception);
         }
         catch (System.Security.Cryptography.CryptographicException cryptographicException)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            // A decryption failure gets its own exception type, so callers can tell it apart from
            // a read or parse error.
            throw new DataStoreDecryptionFailedException($"Failed to decrypt api-resources. (Win32-Error-Code=0x{cryptographicException.HResult.ToString("X")})", cryptographicException);
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadApiRes");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read api-resources entry.", exception);
         }
      }
   }
}
