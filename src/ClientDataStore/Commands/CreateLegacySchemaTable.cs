/*
 * Creates, if absent, a table literally named Schema for a version value and a metadata value.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateLegacySchemaTable
    {
        /// <summary>
        /// Execute the generation step for the legacy Schema table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateLegacySchemaTable)}");

            using (var command = connection.CreateCommand())
            {
                // The table name is written literally rather than taken from SQLiteSchema. The
                // CHECK requires Id to equal IdValue, and because Id is also the primary key, the
                // table can hold at most one row.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS Schema " +
                                      $"  ({SQLiteSchema.Schema.Id} {SQLiteSchema.Schema.IdType} PRIMARY KEY CHECK (" + SQLiteSchema.Schema.Id + " = " + SQLiteSchema.Schema.IdValue + "), " +
                                      $"  {SQLiteSchema.Schema.Version} {SQLiteSchema.Schema.VersionType}, " +
                                      $"  {SQLiteSchema.Schema.Meta} {SQLiteSchema.Schema.MetaType}) ";
                command.ExecuteNonQuery();
            }
        }
    }
}
