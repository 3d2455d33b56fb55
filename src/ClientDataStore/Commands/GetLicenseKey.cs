/*
 * Loads a single license key, either by local row id or by the key string itself, and provides the
 * shared row-to-entity builder that FindLicenseKey and GetActiveLicenseKey also call. Both lookups
 * read the same five columns and return null when no row matches. They translate JSON, decryption
 * and SQLite failures into data-store exceptions, running the integrity check before rethrowing
 * SQLite errors.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using Welnodor.WebPortalClient.Extensions;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands;

internal static class GetLicenseKey
{
    public static LicenseKeyEntity Execute(SQLiteConnection connection, ILogger logger, long id)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        logger.Trace($"{nameof(GetLicenseKey)} (Id = {id})");

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id, userAccounts_id, key, lastModified, data FROM LicenseKeys WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            using var reader = command.ExecuteReader();
            // No match returns null rather than throwing.
            if (!reader.Read())
            {
                return null;
            }

            // Decryption and parsing happen inside the try, so their failures map to the catches
            // below.
            return CreateEntityFromReader(reader, logger);
        }
        catch (JsonException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeLicenseKeyData");
            throw new DataStoreException("Failed to deserialize license key data.", ex);
        }
        catch (CryptographicException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            throw new DataStoreDecryptionFailedException("Failed to decrypt license key data. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadLicenseKey");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read a license key entry.", ex);
        }
    }

    public static LicenseKeyEntity Execute(SQLiteConnection connection, ILogger logger, string key)
    {
        Verify.EnsureArgumentNotNull(connection, nameof(connection));
        Verify.EnsureArgumentNotNull(logger, nameof(logger));
        // A null or empty key returns null before any query or trace, so it never reaches the
        // database.
        if (string.IsNullOrEmpty(key))
            return null;
        // The key value itself is kept out of the trace output.
        logger.Trace($"{nameof(GetLicenseKey)} (LicenseKey = <redacted>)");

        try
        {
            using var command = connection.CreateCommand();
            // The key is matched by exact text comparison; if several rows share a key, only the
            // first one returned is used.
            command.CommandText = "SELECT id, userAccounts_id, key, lastModified, data FROM LicenseKeys WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return CreateEntityFromReader(reader, logger);
        }
        catch (JsonException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDeserializeLicenseKeyData");
            throw new DataStoreException("Failed to deserialize license key data.", ex);
        }
        catch (CryptographicException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataDescript");
            throw new DataStoreDecryptionFailedException("Failed to decrypt license key data. (Win32-Error-Code=0x" + ex.HResult.ToString("X") + ")", ex);
        }
        catch (SQLiteException ex)
        {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBReadLicenseKey");
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to read a license key entry.", ex);
        }
    }

    /// <summary>
    /// Reads by column position, so every query that feeds this method must select id,
    /// userAccounts_id, key, lastModified and data in that order. Decryption and JSON errors are
    /// not caught here and surface in the calling command's handlers.
    /// </summary>
    internal static LicenseKeyEntity CreateEntityFromReader(SQLiteDataReader reader, ILogger logger)
    {
        var localId = reader.GetInt64(0);
        var userAccountId = reader.GetInt64(1);
        var licenseKeyString = reader.GetString(2);
        var lastModified = Timestamp.FromDB(reader.GetInt64(3));
        var data = Encryption.Decrypt(reader.GetBlobAsByteArray(4));
        LicenseKeyData licenseKeyData = null;
        // An empty decrypted payload leaves Data null instead of being parsed, so a key row
        // without extra data still loads.
        if (!string.IsNullOrEmpty(data))
        {
            licenseKeyData = Json.Parse<LicenseKeyData>(data);
        }
        var entity = new LicenseKeyEntity
        {
            LastModified = lastModified,

            LocalId = localId,
            UserAccountId = userAccountId,

            Key = licenseKeyString,
            Data = licenseKeyData
        };
        return entity;
    }
}
