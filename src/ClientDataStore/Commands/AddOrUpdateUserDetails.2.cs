/*
 * Upserts the single UserDetails row for an account and API version, storing the payload as
 * encrypted JSON. It serializes the V1 data, encrypts it, runs one INSERT that updates the
 * existing row when it conflicts, and returns the caller's entity with the local row id and write
 * time filled in. Each failure kind is logged to usage statistics under its own key and rethrown
 * as a data-store exception. A SQLite failure also triggers an integrity check first.
 */
using System;
using System.Data.SQLite;

using Welnodor.WebPortalClient.ClientDataStore.Entities;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Extensions;
using Welnodor.WebPortalClient.Internal;

using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.ClientDataStore.Commands
{
   internal static class AddOrUpdateUserDetails
   {
      public static UserDetailsEntity Execute(SQLiteConnection connection, ILogger logger, UserDetailsEntity entity)
      {
         Verify.EnsureArgumentNotNull(connection, nameof(connection));
         Verify.EnsureArgumentNotNull(logger, nameof(logger));
         Verify.EnsureArgumentNotNull(entity, nameof(entity));

         logger.Trace($"{nameof(AddOrUpdateUserDetails)} (UserAccountId = {entity.UserAccountId})");

         // With no conflict target, a clash with any uniqueness rule turns into an update, in
         // practice UNIQUE(apiVersion, userAccounts_id). Only lastModified and data change on
         // update. RETURNING id yields the row id for both a new and an existing row.
         const string SQLInsertOrReplaceCommand = @"INSERT INTO UserDetails (userAccounts_id, apiVersion, lastModified, data)
 VALUES ($userAccounts_id, $apiVersion, $lastModified, $data)
 ON CONFLICT DO UPDATE SET
   lastModified=$lastModified,
   data=$data
 RETURNING id;";

         // Any version other than V1 leaves this empty, so an encrypted empty string is stored as
         // data.
         string dataAsJson = string.Empty;
         // One timestamp is taken once and used for both the stored column and the returned
         // entity, so the two match exactly.
         var lastModified = DateTimeOffset.UtcNow;

         if (entity.Version == ApiVersion.V1)
         {
            dataAsJson = JsonConvert.SerializeObject(entity.DataV1);
         }

         try
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = SQLInsertOrReplaceCommand;
               command.Parameters.AddWithValue("$userAccounts_id", entity.UserAccountId);
               command.Parameters.AddWithValue("$apiVersion", entity.Version.ValueAsString);
               command.Parameters.AddWithValue("$lastModified", Timestamp.ToDB(lastModified));
               // Encryption runs inside the try so that a CryptographicException is caught by the
               // handler below.
               command.Parameters.AddWithValue("$data", Encryption.Encrypt(dataAsJson));

               // ExecuteScalar returns the RETURNING id as an object, and Convert.ToInt64 turns it
               // into the local key.
               entity.LocalId = Convert.ToInt64(command.ExecuteScalar());
               // The same instance passed in is changed and returned, so the caller's reference
               // sees LocalId and LastModified.
               entity.LastModified = lastModified;
               return entity;
            }
         }
         catch (JsonException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBSerializeUserDetails");
            throw new DataStoreException("Failed to serialize user details.", exception);
         }
         catch (System.Security.Cryptography.CryptographicException cryptographicException)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBDataEncrypt");
            // ToString("X") renders the HResult in uppercase hex with no padding. A negative
            // HResult prints as its 32-bit two's-complement form.
            throw new DataStoreEncryptionFailedException($"Failed to encrypt user details. (Win32-Error-Code=0x{cryptographicException.HResult.ToString("X")})", cryptographicException);
         }
         catch (SQLiteException exception)
         {
            WebPortalStatistics.StatisticsLogUsage("WebPortalClient.ErrorDBWriteSession");
            // The integrity check runs on the same connection before the wrapping exception is
            // thrown.
            SQLiteDatabase.EnsureIntegrityCheck(connection, logger);
            throw new DataStoreException("Failed to insert or replace a user details entry.", exception);
         }
      }
   }
}
