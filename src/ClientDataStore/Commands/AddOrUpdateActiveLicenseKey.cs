/*
 * Inserts an active-license-key row or, on a uniqueness conflict, updates the existing one. It
 * then writes the resulting row id and modification time back onto the same entity it returns. The
 * statement is a SQLite upsert with RETURNING, so one round trip both writes and yields the id.
 * SQLite errors record a usage statistic, run the integrity check and are rethrown as
 * DataStoreException.
 */
using System;
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
    internal class AddOrUpdateActiveLicenseKey
    {
        public static ActiveLicenseKeyEntity Execute(SQLiteConnection connection, ILogger logger, ActiveLicenseKeyEntity entity)
        {
            Verify.EnsureArgumentNotNull(connection);
            Verify.EnsureArgumentNotNull(logger);
            Verify.EnsureArgumentNotNull(entity);

            logger.Trace($"{nameof(AddOrUpdateActiveLicenseKey)} ({entity})");
            try
            {
                // Captured once so that the value written to the row and the value put on the
                // entity are identical.
                var lastModified = DateTimeOffset.UtcNow;
                // On conflict only licenseKeys_id and lastModified change; clients_id and the
                // descriptive columns keep their stored values. The WHERE clause limits the update
                // to a row whose user account, application name, major and minor version, CID,
                // vendor product name, product mode and mode data all equal the new values. For
                // example, saving the same account and application with a different licenseKeys_id
                // replaces just the key id and the timestamp.
                const string sqlInsertOrReplace =
                    "INSERT INTO ActiveLicenseKeys "
                    + "(userAccounts_id, clients_id, licenseKeys_id, "
                    + "applicationName, applicationMajorVersion, applicationMinorVersion, applicationCID, "
                    + "vendorProductName, productMode, productModeData, "
                    + "lastModified) "
                    + "  VALUES ($userAccounts_id, $clients_id, $licenseKeys_id, "
                    + "$applicationName, $applicationMajorVersion, $applicationMinorVersion, $applicationCID, "
                    + "$vendorProductName, $productMode, $productModeData, "
                    + "$lastModified) "
                    + "ON CONFLICT DO UPDATE SET "
                    + "  licenseKeys_id=$licenseKeys_id, "
                    + "  lastModified=$lastModified "
                    + "WHERE "
                    + "  userAccounts_id=$userAccounts_id AND applicationName=$applicationName AND applicationMajorVersion=$applicationMajorVersion AND applicationMinorVersion=$applicationMinorVersion AND applicationCID=$applicationCID AND vendorProductName=$vendorProductName AND productMode=$productMode AND productModeData=$productModeData "
                    + "RETURNING id;";
                using var command = connection.CreateCommand();
                command.CommandText = sqlInsertOrReplace;
                command.Parameters.AddWithValue("$userAccounts_id", entity.UserAccountId);
                command.Parameters.AddWithValue("$clients_id", entity.ClientId);
                command.Parameters.AddWithValue("$licenseKeys_id", entity.LicenseKeyId);
                command.Parameters.AddWithValue("$applicationName", entity.ApplicationName);
                command.Parameters.AddWithValue("$applicationMajorVersion", entity.ApplicationMajorVersion);
                command.Parameters.AddWithValue("$applicationMinorVersion", entity.ApplicationMinorVersion);
                command.Parameters.AddWithValue("$applicationCID", entity.ApplicationCID);
                command.Parameters.AddWithValue("$vendorProductName", entity.VendorProductName);
                command.Parameters.AddWithValue("$productMode", entity.ProductMode);
                command.Parameters.AddWithValue("$productModeData", entity.ProductModeData);
                command.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));
                // RETURNING id makes ExecuteScalar yield the id of the inserted or updated row,
                // and Convert.ToInt64 turns it into the entity's long LocalId.
                entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
                entity.LastModified = lastModified;
                return entity;
            }
            catch (SQLiteException sqlEx)
            {
                WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteActiveLicenseKey");
                SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
                throw new DataStoreException("Failed to insert or replace a active license key entry.", sqlEx);
            }
        }
    }
}
