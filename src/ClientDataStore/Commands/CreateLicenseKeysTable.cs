/*
 * Creates, if absent, the table of license keys stored per user account, with their data in a BLOB
 * column.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal static class CreateLicenseKeysTable
    {
        /// <summary>
        /// Execute the generation step for the LicenseKeys table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateLicenseKeysTable)}");

            using (var command = connection.CreateCommand())
            {
                // UNIQUE(UserAccountId, Key) is the conflict AddOrUpdateLicenseKey relies on to
                // update instead of insert. The AUTOINCREMENT Id is what that command returns and
                // what DeleteLicenseKey deletes by. When foreign keys are enforced, deleting the
                // owning account cascades to its keys, and deleting a key cascades to the active
                // license key rows that refer to it.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.LicenseKeys.TableName} " +
                                      $"  ({SQLiteSchema.LicenseKeys.Id} INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.LicenseKeys.UserAccountId} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.LicenseKeys.Key} TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.LicenseKeys.LastModified} INTEGER, " +
                                      $"  {SQLiteSchema.LicenseKeys.Data} BLOB, " +
                                      $"  UNIQUE({SQLiteSchema.LicenseKeys.UserAccountId}, {SQLiteSchema.LicenseKeys.Key}), " +
                                      $"  FOREIGN KEY({SQLiteSchema.LicenseKeys.UserAccountId}) REFERENCES {SQLiteSchema.UserAccounts.TableName}({SQLiteSchema.UserAccounts.Id}) ON DELETE CASCADE)";
                command.ExecuteNonQuery();
            }
        }
    }
}
