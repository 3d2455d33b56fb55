/*
 * Counts rows in the Sessions table, either all of them or only those whose apiVersion is in a
 * given list. The version filter is built as an IN clause with one bound parameter per version.
 * SQLite errors are recorded in statistics and followed by an integrity check, then rethrown as
 * DataStoreException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class GetSessionCount
    {
        public static int Execute(SQLiteConnection connection, ILogger logger)
        {
            // An empty version list takes the unfiltered branch below and counts every session.
            return Execute(connection, logger, Array.Empty<ApiVersion>());
        }

        public static int Execute(SQLiteConnection connection, ILogger logger, IReadOnlyList<ApiVersion> versions)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));
            Verify.EnsureArgumentNotNull(versions, nameof(versions));

            logger.Trace(nameof(GetSessionCount));

            try
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    if (versions != null && versions.Count > 0)
                    {
                        var parameterNames = new List<string>();
                        for (int i = 0; i < versions.Count; i++)
                        {
                            // For versions [V1, V2] this produces $apiVersion0 and $apiVersion1,
                            // and the query becomes "... WHERE apiVersion in ($apiVersion0,
                            // $apiVersion1);". The version values are bound as parameters and
                            // never placed in the SQL text.
                            var parameterName = "$apiVersion" + i;
                            parameterNames.Add(parameterName);
                            command.Parameters.AddWithValue(parameterName, Convert.ToString(versions[i]));
                        }

                        command.CommandText = "SELECT COUNT(id) FROM Sessions WHERE apiVersion in (" + string.Join(", ", parameterNames) + ");";
                    }
                    else
                    {
                        command.CommandText = "SELECT COUNT(id) FROM Sessions";
                    }

                    // COUNT yields a 64-bit value. Convert.ToInt32 throws OverflowException if
                    // that value exceeds the int range, and the SQLite catch below does not handle
                    // that exception.
                    var count = Convert.ToInt32(command.ExecuteScalar());

                    var logMessage = $"Detected {count} current session";
                    logger.Trace($"{logMessage}{(count > 0 ? "s" : string.Empty)}.");

                    return count;
                }
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadASessions");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException($"$Failed to read number of sessions from the database.", sex);
            }
        }
    }
}
