/*
 * Creates, if absent, the table of per-account user details, stored by API version with an
 * encrypted data blob.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateUserDetailsTable
    {
        /// <summary>
        /// Execute the generation step for the UserDetails table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateUserDetailsTable)}");

            using (var command = connection.CreateCommand())
            {
                // The foreign key and UNIQUE clauses take their column names from
                // SQLiteSchema.Sessions, so they name this table's columns only while those names
                // are equal. Under that condition, an account's details are removed with the
                // account when foreign keys are enforced.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.UserDetails.TableName} " +
                                      $"  ({SQLiteSchema.UserDetails.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.UserDetails.UserAccountId} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.UserDetails.ApiVersion} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.UserDetails.LastModified} INTEGER, " +
                                      $"  {SQLiteSchema.UserDetails.Data} BLOB, " +
                                      $"  FOREIGN KEY({SQLiteSchema.Sessions.UserAccountId}) REFERENCES {SQLiteSchema.UserAccounts.TableName}({SQLiteSchema.UserAccounts.Id}) ON DELETE CASCADE, " +
                                      $"  UNIQUE({SQLiteSchema.Sessions.ApiVersion}, {SQLiteSchema.Sessions.UserAccountId}))";
                command.ExecuteNonQuery();
            }
        }
    }
}
