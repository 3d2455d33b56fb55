/*
 * Lists the names of the tables in the connected SQLite database by querying sqlite_schema,
 * excluding SQLite's internal sqlite_sequence table. SQLite errors are logged as a statistics
 * usage event, followed by an integrity check, then rethrown as DataStoreException.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal class GetTableList
    {
        public static IEnumerable<string> Execute([NotNull] SQLiteConnection connection, [NotNull] ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            try
            {
                using (SQLiteCommand cmd = connection.CreateCommand())
                {
                    // Only rows of type table are selected, so indexes, views and triggers in the
                    // schema are not listed.
                    cmd.CommandText = "SELECT name FROM sqlite_schema WHERE type = 'table' AND name != 'sqlite_sequence';";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // The names are collected into a list before the reader is disposed, so
                        // the returned sequence stays usable after the command closes.
                        List<string> tables = new List<string>();
                        while (reader.Read())
                        {
                            string tableName = reader.GetString(0);
                            if (!string.IsNullOrEmpty(tableName))
                            {
                                tables.Add(tableName);
                            }
                        }

                        return tables;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadTableList");

                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);

                throw new DataStoreException("Failed to read table list.", ex);
            }
        }
    }
}
