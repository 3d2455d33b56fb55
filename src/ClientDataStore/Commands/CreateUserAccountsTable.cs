/*
 * Creates, if absent, the table of user accounts, each identified by a user id together with an
 * identity provider.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateUserAccountsTable
    {
        /// <summary>
        /// Execute the generation step for the UserAccounts table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateUserAccountsTable)}");

            using (var command = connection.CreateCommand())
            {
                // The UNIQUE pair is the conflict AddOrUpdateUserAccount upserts against. Id is
                // referenced by license keys, sessions, user details and active license keys,
                // which cascade on delete, and by the active-user-account row, which does not.
                // HasRealIdentity holds the 0 or 1 written by the upsert.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.UserAccounts.TableName} " +
                                      $"  ({SQLiteSchema.UserAccounts.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.UserAccounts.UserId} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.UserAccounts.IdentityProvider} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.UserAccounts.HasRealIdentity} INTEGER, " +
                                      $"  {SQLiteSchema.UserAccounts.LastLogin} INTEGER, " +
                                      $"  {SQLiteSchema.UserAccounts.LastLoginError} INTEGER, " +
                                      $"  {SQLiteSchema.UserAccounts.LastLogout} INTEGER, " +
                                      $"  {SQLiteSchema.UserAccounts.LastModified} INTEGER, " +
                                      $"  UNIQUE({SQLiteSchema.UserAccounts.UserId}, {SQLiteSchema.UserAccounts.IdentityProvider}))";
                command.ExecuteNonQuery();
            }
        }
    }
}
