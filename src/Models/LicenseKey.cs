/*
 * Pairs a license key string with its account, its license and an optional signed token, and
 * decides whether the key or the license has expired. Each check consults both a date, widened by
 * a clock-skew margin, and the token's cached validation result. The margin is 15 minutes against
 * the local clock and one minute against a server-corrected time.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public class LicenseKey
    {
        public LicenseKey(long accountId, string key, License license)
            : this(-1, accountId, key, license)
        {
        }

        public LicenseKey(long id, long accountId, string key, License license)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

            Id = id;
            AccountId = accountId;
            Key = key;
            License = license ?? throw new ArgumentNullException(nameof(license));
        }

        public long Id { get; set; }
        public long AccountId { get; private set; }
        public string Key { get; private set; }
        public License License { get; private set; }
        public LicenseToken Token { get; set; }

        public bool HasToken
        {
            get { return Token != null && !string.IsNullOrEmpty(Token.Jwt); }
        }

        public string Comment { get; set; }
        public bool HasDynamicLicense => License != null && License.IsDynamic;
        public bool HasProductModeData => License != null && License.ProductModeData != null && License.ProductModeData.Count > 0;
        public DateTimeOffset? LastRefresh { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public DateTimeOffset? LastModified { get; set; }

        public TimeSpan MaxAllowedClockSkew => TimeSpan.FromMinutes(15.0); // https://jwt.io/introduction states "15 minutes"

        /// <summary>
        /// Checks if the license key or the license is expired
        /// </summary>
        /// <param name="nowUtcCorrectedByServerTime">
        /// the time
        /// </param>
        public bool IsExpired(DateTimeOffset? nowUtcCorrectedByServerTime = null)
        {
            return IsKeyExpired(nowUtcCorrectedByServerTime) || IsLicenseExpired(nowUtcCorrectedByServerTime);
        }

        public bool IsKeyExpired(DateTimeOffset? nowUtcCorrectedByServerTime = null)
        {
            var maxAllowedClockSkew = nowUtcCorrectedByServerTime == null
                ? MaxAllowedClockSkew
                : TimeSpan.FromMinutes(1.0);

            // A key without Expires is treated as DateTimeOffset.MinValue, so it always counts as
            // expired by date. For example, Expires 12:00 with local now 12:10 is still valid
            // because of the 15-minute margin.
            if (Expires.GetValueOrDefault(DateTimeOffset.MinValue) + maxAllowedClockSkew <
                (nowUtcCorrectedByServerTime ?? DateTimeOffset.UtcNow))
            {
                return true;
            }

            // Even when the date has not passed, the token's validation result can still mark the
            // key expired.
            if (Token != null && Token.IsLicenseKeyExpiredBasedOnValidationResult)
            {
                return true;
            }

            return false;
        }

        public bool IsLicenseExpired(DateTimeOffset? nowUtcCorrectedByServerTime = null)
        {
            if (Token != null && Token.IsLicenseExpiredBasedOnValidationResult)
            {
                return true;
            }

            // Passes the same time on, so the license's own check picks the same one-minute or
            // 15-minute margin.
            return License?.IsExpired(nowUtcCorrectedByServerTime) ?? false;
        }
    }
}
