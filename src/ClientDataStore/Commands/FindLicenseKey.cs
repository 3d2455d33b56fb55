/*
 * Loads every stored license key for a user account as a list, reusing
 * GetLicenseKey.CreateEntityFromReader to decrypt and parse each row. Deserialization, decryption
 * and SQLite failures are each counted under their own usage statistic and rethrown as data-store
 * exceptions. For SQLite errors the integrity check runs before the throw.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class FindLicenseKey
{
    public static IReadOnlyList<LicenseKeyEntity> Execute(SQLiteConnection connection, ILogger logger, long userAccountId)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(FindLicenseKey)} (UserAccountId = {userAccountId})");

        try
        {
            using var command = connection.CreateCommand();
            // The column order must match what GetLicenseKey.CreateEntityFromReader reads by
            // index: id, userAccounts_id, key, lastModified, data.
            command.CommandText = "SELECT id, userAccounts_id, key, lastModified, data FROM LicenseKeys WHERE userAccounts_id = $userAccounts_id";
            command.Parameters.AddWithValue("$userAccounts_id", userAccountId);
            using var reader = command.ExecuteReader();
            var list = new List<LicenseKeyEntity>();
            while (reader.Read())
            {
                var entity = GetLicenseKey.CreateEntityFromReader(reader, logger);
                if (entity == null)
                    continue;

                list.Add(entity);
            }
            // An account with no keys yields an empty list rather than null, and a failure on any
            // row discards the rows already read.
            return list;
        }
        catch (JsonException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeLicenseKeyData");
            throw new DataStoreException("Failed to deserialize license key data.", ex);
        }
        catch (CryptographicException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            // The HResult is formatted in hex, so for example -2146893813 appears as 0x8009000B in
            // the message.
            throw new DataStoreDecryptionFailedException("Failed to decrypt license key data. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadLicenseKey");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read a license key entry.", ex);
        }
    }
}
