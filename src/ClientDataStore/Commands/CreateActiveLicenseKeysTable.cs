/*
 * Creates, if absent, the table that links a user account, a client and a license key to one
 * application and product mode. Each row refers to rows in UserAccounts, Clients and LicenseKeys.
 * Removing any of those rows removes the linked rows here through ON DELETE CASCADE, which SQLite
 * applies only when foreign key enforcement is on for the connection. Errors are not caught, so a
 * SQLiteException reaches the caller unchanged.
 */
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;
using System.Data.SQLite;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal class CreateActiveLicenseKeysTable
    {
        /// <summary>
        /// Execute the generation step for the ActiveLicenseKeys table.
        /// </summary>
        public static void Execute(SQLiteConnection connection, ILogger logger)
        {
            Verify.EnsureArgumentNotNull(connection, nameof(connection));
            Verify.EnsureArgumentNotNull(logger, nameof(logger));

            logger.Trace($"{nameof(CreateActiveLicenseKeysTable)}");

            using (var command = connection.CreateCommand())
            {
                // IF NOT EXISTS makes the call repeatable, but it never alters a table that
                // already exists, so changing the column list here does not reach existing
                // databases. The UNIQUE clause allows one row per account, application name, major
                // and minor version, CID, vendor product name, product mode and mode data. SQLite
                // treats NULLs in a UNIQUE constraint as distinct, so rows whose ProductModeData
                // is NULL never collide with each other.
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {SQLiteSchema.ActiveLicenseKeys.TableName} (" +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.Id}                      INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.UserAccountId}           INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ClientId}                INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.LicenseKeyId}            INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ApplicationName}         TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ApplicationMajorVersion} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ApplicationMinorVersion} INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ApplicationCID}          INTEGER NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.VendorProductName}       TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ProductMode}             TEXT NOT NULL, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.ProductModeData}         TEXT, " +
                                      $"  {SQLiteSchema.ActiveLicenseKeys.LastModified}            INTEGER, " +
                                      $"  FOREIGN KEY({SQLiteSchema.ActiveLicenseKeys.UserAccountId}) REFERENCES {SQLiteSchema.UserAccounts.TableName}({SQLiteSchema.UserAccounts.Id}) ON DELETE CASCADE," +
                                      $"  FOREIGN KEY({SQLiteSchema.ActiveLicenseKeys.ClientId}) REFERENCES {SQLiteSchema.Clients.TableName}({SQLiteSchema.Clients.Id}) ON DELETE CASCADE," +
                                      $"  FOREIGN KEY({SQLiteSchema.ActiveLicenseKeys.LicenseKeyId}) REFERENCES {SQLiteSchema.LicenseKeys.TableName}({SQLiteSchema.LicenseKeys.Id}) ON DELETE CASCADE," +
                                      $"  UNIQUE({SQLiteSchema.ActiveLicenseKeys.UserAccountId}, {SQLiteSchema.ActiveLicenseKeys.ApplicationName}, {SQLiteSchema.ActiveLicenseKeys.ApplicationMajorVersion}, {SQLiteSchema.ActiveLicenseKeys.ApplicationMinorVersion}, {SQLiteSchema.ActiveLicenseKeys.ApplicationCID}, {SQLiteSchema.ActiveLicenseKeys.VendorProductName}, {SQLiteSchema.ActiveLicenseKeys.ProductMode}, {SQLiteSchema.ActiveLicenseKeys.ProductModeData}))";
                // The row count returned for this DDL statement carries no meaning and is ignored.
                command.ExecuteNonQuery();
            }
        }
    }
}
