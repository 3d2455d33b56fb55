/*
 * Looks up the license key marked active for an account in one exact software context by joining
 * ActiveLicenseKeys to LicenseKeys. The context supplies seven filter values, and a row counts
 * only when all of them match along with the account id. GetLicenseKey.CreateEntityFromReader then
 * turns the matched row into an entity.
 */
using System.Data.SQLite;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetActiveLicenseKey
{
    public static LicenseKeyEntity Execute(
        SQLiteConnection connection, ILogger logger, long accountId, SoftwareLicenseContext context)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        Verify.EnsureArgumentNotNull(context, nameof(context));
        logger.Trace($"{nameof(GetLicenseKey)} (AccountId = {accountId} {context})");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT lk.id, lk.userAccounts_id, lk.key, lk.lastModified, lk.data" +
                " FROM LicenseKeys lk" +
                " INNER JOIN ActiveLicenseKeys alk ON alk.licenseKeys_id = lk.id" +
                " WHERE" +
                " alk.userAccounts_id = $userAccounts_id" +
                " AND alk.applicationName = $applicationName" +
                " AND alk.applicationMajorVersion = $applicationMajorVersion" +
                " AND alk.applicationMinorVersion = $applicationMinorVersion" +
                " AND alk.applicationCID = $applicationCID" +
                " AND alk.vendorProductName = $vendorProductName" +
                " AND alk.productMode = $productMode" +
                " AND alk.productModeData = $productModeData" +
                ";";
            // Every context field is compared for equality, so a context that differs in any one
            // value, such as minor version 2 instead of 3, finds nothing.
            command.Parameters.AddWithValue("$userAccounts_id", accountId);
            command.Parameters.AddWithValue("$applicationName", context.ApplicationName);
            command.Parameters.AddWithValue("$applicationMajorVersion", context.ApplicationVersion.Major);
            command.Parameters.AddWithValue("$applicationMinorVersion", context.ApplicationVersion.Minor);
            command.Parameters.AddWithValue("$applicationCID", context.ApplicationCID.Value);
            command.Parameters.AddWithValue("$vendorProductName", context.VendorProductName);
            command.Parameters.AddWithValue("$productMode", context.ProductMode);
            // Product mode data is compared as the string from GetProductModeDataAsString, so the
            // stored column must hold exactly that text to match.
            command.Parameters.AddWithValue("$productModeData", context.GetProductModeDataAsString());
            using var reader = command.ExecuteReader();
            // Only the first matching row is used, and no match returns null.
            if (!reader.Read())
            {
                return null;
            }

            // Decryption or JSON errors from the entity builder are not caught here and reach the
            // caller as they are; only SQLiteException is wrapped.
            return GetLicenseKey.CreateEntityFromReader(reader, logger);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadActiveLicenseKey");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read a active license key entry.", ex);
        }
    }
}
