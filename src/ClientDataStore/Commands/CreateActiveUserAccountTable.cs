/*
 * Creates, if absent, the table that points at the currently active user account. Errors are not
 * caught here.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateActiveUserAccountTable
    {
        /// <summary>
        /// Execute the generation step for the ActiveUserAccount table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateActiveUserAccountTable)}");

            using (var command = connection.CreateCommand())
            {
                // Id defaults to SingletonId and is both UNIQUE and the primary key. Rows inserted
                // without an Id all take that value, so a second such insert conflicts with the
                // first, and ClearActiveUserAccount deletes by that same id. The foreign key to
                // UserAccounts has no ON DELETE action, so when enforcement is on, an account
                // referenced here cannot be deleted.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.ActiveUserAccount.TableName} (" +
                                      $"  {SQLiteSchema.ActiveUserAccount.Id}             INTEGER NOT NULL DEFAULT {SQLiteSchema.ActiveUserAccount.SingletonId} UNIQUE, " +
                                      $"  {SQLiteSchema.ActiveUserAccount.UserAccountId}  INTEGER, " +
                                      $"  {SQLiteSchema.ActiveUserAccount.LastModified}	  INTEGER, " +
                                      $"  FOREIGN KEY({SQLiteSchema.ActiveUserAccount.UserAccountId}) REFERENCES {SQLiteSchema.UserAccounts.TableName}({SQLiteSchema.UserAccounts.Id}), " +
                                      $"  PRIMARY KEY({SQLiteSchema.ActiveUserAccount.Id}))";
                command.ExecuteNonQuery();
            }
        }
    }
}
