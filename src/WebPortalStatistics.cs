using DentalConfig;
using welnodor.Maintenance;
using Welnodor.WebPortalClient.Internal;
using Microsoft.Win32;
using System;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Provides metrics for an welnodor web portal.
    /// </summary>
    public static class WebPortalStatistics
    {
        #region Private fields

        /// <summary>
        /// The registry sub key to log usages of the web portal to.
        /// </summary>
        private static readonly string StatisticsLogUsageKey;

        /// <summary>
        /// The lock object for concurrent access.
        /// </summary>
        private static readonly object StatisticsLogLockObject;

        /// <summary>
        /// The key name of where the client tracking id is stored to.
        /// </summary>
        private static readonly string ClientTrackingIdKey;

        #endregion

        #region Constructor

        /// <summary>
        /// Runs once before first use. It sets the key names and makes sure the statistics subkey
        /// exists under the current user.
        /// </summary>
        static WebPortalStatistics()
        {
            StatisticsLogUsageKey = "SOFTWARE\\welnodor\\WebPortal\\Statistics";
            StatisticsLogLockObject = new object();
            ClientTrackingIdKey = "WebPortalClient.X-Client-ID";

            // A failed registry create is ignored, so the type initializer never throws. The
            // tracking id methods below catch their own registry errors.
            try
            {
                Registry.CurrentUser.CreateSubKey(StatisticsLogUsageKey).Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Increments the logged feature and sets it to 1 if it didnt exist before.
        /// </summary>
        /// <param name="featureName">The feature name.</param>
        public static void StatisticsLogUsage(string featureName)
        {
            // A plain usage counts as one.
            StatisticsLogUsageWithCount(featureName, 1);
        }

        /// <summary>
        /// Increments the logged feature by the given amount.
        /// </summary>
        /// <param name="featureName">The feature name.</param>
        /// <param name="count">The count.</param>
        public static void StatisticsLogUsageWithCount(string featureName, uint count)
        {
            // Counting is passed straight to ExoAppInfo. This class adds no locking or storage of
            // its own for counters.
            ExoAppInfo.StatisticsLogUsageWithCount(featureName, count);
        }

        /// <summary>
        /// Gets the statistics log usage.
        /// </summary>
        /// <param name="featureName">Name of the feature.</param>
        public static uint? GetStatisticsLogUsage(string featureName)
        {
            return ExoAppInfo.GetStatisticsLogUsage(featureName);
        }

        /// <summary>
        /// Gets the client tracking identifier.
        /// </summary>
        public static Guid? GetClientTrackingId()
        {
            try
            {
                // Serializes tracking id reads and writes within this process.
                lock (StatisticsLogLockObject)
                {
                    // A missing, empty or non-GUID value yields null, not an exception.
                    return new RegistryEditorBase(StatisticsLogUsageKey).GetString(ClientTrackingIdKey, "") is string { Length: > 0 } trackingId &&
                        Guid.TryParse(trackingId, out var guid)
                            ? guid
                            : null;
                }
            }
            catch (Exception)
            {
            }

            // Reached only when the registry access threw.
            return null;
        }

        /// <summary>
        /// Sets the client tracking identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public static void SetClientTrackingId(Guid id)
        {
            // Write failures are ignored, so the caller cannot tell whether the id was stored.
            try
            {
                lock (StatisticsLogLockObject)
                {
                    new RegistryEditorBase(StatisticsLogUsageKey).SetString(ClientTrackingIdKey, id.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hashes the given id, so it can't be track back to a user id.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        public static string HashUserIdForStatistics(string? userId)
        {
            // Null and empty ids map to an empty string, not to a hash of the prefix alone.
            if (string.IsNullOrEmpty(userId))
            {
                return string.Empty;
            }
            // Add clear text to the id to further complicate it,
            // so it can't be beaten with e.g rainbow tables
            return $"welnodorWebPortalHashUserIdForStatistics_{userId}".SHA1Hex();
        }

        #endregion
    }
}
