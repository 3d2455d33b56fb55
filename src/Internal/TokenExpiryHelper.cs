/*
 * Works out a token's effective expiration. The DateTimeOffset overload returns the real expiry
 * unchanged, and the DateTime overload converts both values to offsets first and then delegates to
 * it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Welnodor.WebPortalClient.Internal
{
    internal static class TokenExpiryHelper
    {
        [SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public static DateTimeOffset GetEffectiveExpiration(DateTimeOffset realExpiry, DateTimeOffset issuedAt,
            TokenExpiryType tokenType)
        {
            return realExpiry;
        }

        public static DateTimeOffset GetEffectiveExpiration(DateTime realExpiry, DateTime issuedAt,
            TokenExpiryType tokenType)
        {
            // Both values are wrapped with a zero offset. If a value has Local kind and the
            // machine's offset is not zero, the DateTimeOffset constructor throws
            // ArgumentException.
            var dtoRealExpiry = new DateTimeOffset(realExpiry, TimeSpan.Zero);
            var dtoIssuedAt = new DateTimeOffset(issuedAt, TimeSpan.Zero);

            return GetEffectiveExpiration(dtoRealExpiry, dtoIssuedAt, tokenType);
        }

        /// <summary>
        /// This property always returns false.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public static Boolean ShouldDisableRefreshThreshold => false;
    }
}
