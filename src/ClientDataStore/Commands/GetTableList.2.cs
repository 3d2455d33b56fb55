/*
 * Lists the names of the user tables in the connected SQLite database by querying the
 * sqlite_schema catalog. SQLite's internal sqlite_sequence table and any empty names are left out.
 * Read errors trigger an integrity check and are then rethrown as DataStoreException.
 */
using System.Collections.Generic;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;
namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal class GetTableList
    {
        public static IEnumerable<string> Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            try
            {
                // https://www.sqlite.org/schematab.html#interesting_schema_queries
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The filter type = 'table' excludes the indexes, views and triggers that
                    // share the schema table. SQLite itself creates sqlite_sequence for
                    // AUTOINCREMENT columns.
                    command.CommandText = "SELECT name FROM sqlite_schema " +
                        "WHERE type = 'table' AND name != 'sqlite_sequence';";

                    using (SQLiteDataReader result = command.ExecuteReader())
                    {
                        var tables = new List<string>();
                        while (result.Read())
                        {
                            var tableName = result.GetString(0);
                            if (!string.IsNullOrEmpty(tableName))
                            {
                                tables.Add(tableName);
                            }
                        }

                        // The whole result is collected into a list before returning, so callers
                        // enumerate it after the reader has been closed.
                        return tables;
                    }
                }
            }
            catch (SQLiteException sex)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadTableList");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException($"Failed to read table list.", sex);
            }
        }
    }
}
