/*
 * Creates, if absent, the table of sessions, holding at most one row per user account and API
 * version.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateSessionsTable
    {
        /// <summary>
        /// Execute the generation step for the Sessions table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateSessionsTable)}");

            using (var command = connection.CreateCommand())
            {
                // UNIQUE(UserAccountId, ApiVersion) is what makes AddOrUpdateSession update in
                // place, and why the version-specific DeleteAccountSessions removes at most one
                // row. Data is a BLOB holding the encrypted payload. When foreign keys are
                // enforced, rows go away with their account through ON DELETE CASCADE.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.Sessions.TableName} " +
                                      $"  ({SQLiteSchema.Sessions.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.Sessions.UserAccountId} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.Sessions.ApiVersion} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.Sessions.LastModified} INTEGER, " +
                                      $"  {SQLiteSchema.Sessions.Type} TEXT, " +
                                      $"  {SQLiteSchema.Sessions.Data} BLOB, " +
                                      $"  UNIQUE({SQLiteSchema.Sessions.UserAccountId}, {SQLiteSchema.Sessions.ApiVersion}), " +
                                      $"  FOREIGN KEY({SQLiteSchema.Sessions.UserAccountId}) REFERENCES {SQLiteSchema.UserAccounts.TableName}({SQLiteSchema.UserAccounts.Id}) ON DELETE CASCADE)";
                command.ExecuteNonQuery();
            }
        }
    }
}
