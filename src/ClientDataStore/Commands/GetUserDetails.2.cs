/*
 * Fetches the user details row for one user account and API version, decrypts its data column and,
 * for V1 only, parses it into DataV1. A missing row yields null; for other versions an entity is
 * returned with DataV1 unset and no warning logged. JSON and decryption failures become data-store
 * exceptions. SQLite errors go through EnsureIntegrityCheckOrRethrow, together with a factory for
 * the exception to throw.
 */
using System;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class GetUserDetails
    {
        public static UserDetailsEntity Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(version, nameof(version));

            logger.Trace($"{nameof(GetUserDetails)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Only id, data and lastModified are selected. The entity's version and
                    // account id are copied from the arguments, because the WHERE clause already
                    // fixes them.
                    command.CommandText = "SELECT id, data, lastModified " +
                    "FROM UserDetails " +
                    "WHERE userAccounts_id = $userAccounts_id AND apiVersion = $apiVersion;";

                    command.Parameters.AddWithValue("$userAccounts_id", userAccountId);
                    command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        if (!result.Read())
                        {
                            return null;
                        }

                        long localId = result.GetInt64(0);
                        // Decryption runs before the version check, so a CryptographicException
                        // can occur for any version.
                        string decryptedData = Encryption.Decrypt(result.GetBlobAsByteArray(1));
                        DateTimeOffset? lastModified = Timestamp.FromDB(result.GetInt64(2));

                        var response = new UserDetailsEntity()
                        {
                            Version = version,
                            LastModified = lastModified,
                            LocalId = localId,
                            UserAccountId = userAccountId
                        };

                        if (version == ApiVersion.V1)
                        {
                            response.DataV1 = Json.Parse<UserDetailsDataV1>(decryptedData);
                        }

                        return response;
                    }
                }
            }
            catch (JsonException jex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeUserDetails");
                throw new DataStoreException($"Failed to serialize user details to JSON.", jex);
            }
            catch (CryptographicException cex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
                throw new DataStoreDecryptionFailedException($"Failed to decrypt user details. (Win32-Error-Code=0x{cex.HResult:X})", cex);
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadUserDetails");
                // The exception is passed as a lambda, so it is constructed only if
                // EnsureIntegrityCheckOrRethrow invokes it.
                SQLiteDatabase.EnsureIntegrityCheckOrRethrow(connection, logger, () =>
                {
                    return new DataStoreException($"Failed to read user details entry from the database.", sex);
                });
            }

            // Reached only if the SQLite catch block finishes without throwing; every successful
            // path returns inside the try.
            return null;
        }
    }
}
