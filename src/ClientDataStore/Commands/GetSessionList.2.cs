/*
 * Reads many Sessions rows at once, either every row or all rows of one user account. Each row is
 * built through GetSession.CreateEntityFromReader, so the positional column order and the
 * decryption rules are shared with single-session lookups. Rows whose stored API version cannot be
 * parsed are dropped from the result instead of failing the read. Errors are mapped as in
 * GetSession: JSON and decryption failures become data-store exceptions, and SQLite errors first
 * trigger an integrity check on the connection.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class GetSessionList
    {
        /// <summary>
        /// Returns every session regardless of account or version. An empty table gives an empty
        /// list, not null.
        /// </summary>
        public static IReadOnlyList<SessionEntity> Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace(nameof(GetSessionList));

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The columns must stay in the order that CreateEntityFromReader reads by
                    // position.
                    command.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified " +
                    "FROM Sessions";

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        var sessions = new List<SessionEntity>();
                        while (result.Read())
                        {
                            // Each row is decrypted as it is read, so a single row that fails to
                            // decrypt or parse aborts the whole call and no partial list is
                            // returned.
                            SessionEntity session = GetSession.CreateEntityFromReader(result, logger);
                            if (session != null)
                            {
                                sessions.Add(session);
                            }
                        }

                        return sessions;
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
        /// Works like the unfiltered overload but is limited to one account. Sessions of every API
        /// version for that account are included, and a non-V1 session comes back with its data
        /// left unparsed.
        /// </summary>
        public static IReadOnlyList<SessionEntity> Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            logger.Trace($"{nameof(GetSessionList)} (UserAccountId = {userAccountId})");

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, userAccounts_id, apiVersion, type, data, lastModified " +
                    "FROM Sessions " +
                    "WHERE userAccounts_id = $userAccounts_id";

                    command.Parameters.AddWithValue("$userAccounts_id", userAccountId);

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        var sessions = new List<SessionEntity>();
                        while (result.Read())
                        {
                            SessionEntity session = GetSession.CreateEntityFromReader(result, logger);
                            if (session != null)
                            {
                                sessions.Add(session);
                            }
                        }

                        // An account with no sessions, or only sessions with unparseable versions,
                        // yields an empty list.
                        return sessions;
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
    }
}
