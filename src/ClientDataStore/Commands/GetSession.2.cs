/*
 * Loads one session row from the Sessions table and turns it into a SessionEntity, looking the row
 * up either by owning user account plus API version or by its own row id. Both Execute overloads
 * follow the same flow: run a parameterized SELECT, read at most the first row, and pass it to
 * CreateEntityFromReader, which decrypts the data column and parses it as JSON for V1 sessions.
 * JSON and decryption failures are recorded in statistics and rethrown as data-store exceptions.
 * SQLite errors also trigger an integrity check on the connection before they are rethrown.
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
    internal sealed class GetSession
    {
        /// <summary>
        /// The version is bound through ValueAsString, so the stored apiVersion column must hold
        /// that same string form for a row to match. Returns null when no row matches.
        /// </summary>
        public static SessionEntity Execute(SQLiteConnection connection, ILogger logger, long userAccountId, ApiVersion version)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace($"{nameof(GetSession)} (UserAccountId = {userAccountId}, ApiVersion = {version})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified " +
                    "FROM Sessions " +
                    "WHERE userAccounts_id = $userAccounts_id AND apiVersion = $apiVersion";

                    command.Parameters.AddWithValue("$userAccounts_id", userAccountId);
                    command.Parameters.AddWithValue("$apiVersion", version.ValueAsString);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        // Only the first row is read, and any further matches are ignored. A null
                        // from CreateEntityFromReader, which happens when the stored version
                        // cannot be parsed, also comes back as null, so callers cannot tell it
                        // apart from a missing row.
                        return result.Read() ? CreateEntityFromReader(result, logger) : null;
                    }
                }
            }
            catch (JsonException jex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");
                throw new DataStoreException($"Failed to deserialize session.", jex);
            }
            catch (CryptographicException cex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
                // The HResult is printed in hexadecimal in the message. No integrity check runs
                // for decryption or JSON failures; only SQLite errors trigger one.
                throw new DataStoreDecryptionFailedException($"Failed to decrypt session. (Win32-Error-Code=0x{cex.HResult:X})", cex);
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadSessionData");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException($"Failed to read a session entry.", sex);
            }
        }

        public static SessionEntity Execute(SQLiteConnection connection, ILogger logger, long id)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace($"{nameof(GetSession)} (Id = {id})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified " +
                    "FROM Sessions " +
                    "WHERE id = $id";

                    command.Parameters.AddWithValue("$id", id);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        return result.Read() ? CreateEntityFromReader(result, logger) : null;
                    }
                }
            }
            catch (JsonException jex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeSession");
                throw new DataStoreException($"Failed to deserialize session.", jex);
            }
            catch (CryptographicException cex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
                throw new DataStoreDecryptionFailedException($"Failed to decrypt session. (Win32-Error-Code=0x{cex.HResult:X})", cex);
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadSessionData");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException($"Failed to read a session entry.", sex);
            }
        }

        /// <summary>
        /// Reads columns by position, so the SELECT must list id, userAccounts_id, apiVersion,
        /// type, data and lastModified in exactly that order. GetSessionList reuses this method
        /// with the same column list.
        /// </summary>
        internal static SessionEntity CreateEntityFromReader(SQLiteDataReader reader, ILogger logger)
        {
            long localId = reader.GetInt64(0);
            long userAccountId = reader.GetInt64(1);
            string version = reader.GetStringOrNull(2);
            string type = reader.GetStringOrNull(3);
            // Decryption happens before the version check, so a row with an unparseable version is
            // still decrypted and can still raise a CryptographicException.
            string decryptedData = Encryption.Decrypt(reader.GetBlobAsByteArray(4));
            DateTimeOffset? lastModified = Timestamp.FromDB(reader.GetInt64(5));

            if (!ApiVersion.TryParse(version, out var apiVersion))
            {
                return null;
            }

            var result = new SessionEntity()
            {
                LastModified = lastModified,
                LocalId = localId,
                Type = type,
                UserAccountId = userAccountId,
                Version = apiVersion
            };

            // Only V1 payloads are parsed. For any other parsed version the entity is still
            // returned, with DataV1 left unset and a warning logged.
            if (apiVersion == ApiVersion.V1)
            {
                result.DataV1 = Json.Parse<SessionDataV1>(decryptedData);
            }
            else
            {
                logger.Warn($"Failed to read session data due to an unsupported api-version '{apiVersion}'.");
            }

            return result;
        }
    }
}
