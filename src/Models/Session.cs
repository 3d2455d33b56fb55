/*
 * Holds one web portal session's identity data and its session, access and refresh tokens, and
 * answers whether the access token should be refreshed and whether the session is expired or
 * valid. Every check except EnsureValid first asks SessionValidation.CanValidateSession whether
 * the tokens and UUID are present and returns a fixed answer if not. Past that, each call builds a
 * new SessionValidation from this session and the stored key provider, so nothing is cached and
 * signatures are checked again on every call. ShouldRefreshToken alone works on the access token
 * only, decoding it without a signature check.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using Microsoft.IdentityModel.Tokens;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// This class is used both to communicate with the WebPortal
    /// and as a record in the local Accounts database.
    /// </summary>
    [Serializable]
    public class Session
    {
        /// <summary>
        /// Supplies the public keys that each SessionValidation uses to check the session token's
        /// signature.
        /// </summary>
        private readonly IKeyProvider _keyProvider;
        /// <summary>
        /// Cache for AccessTokenFormat; holds a value only once the access token was recognized as
        /// a UUID or a JWT.
        /// </summary>
        private TokenFormat? _accessTokenFormat;

        /// <summary>
        /// Leaves every token and identity property unset, so the validation methods treat the
        /// session as not validatable until they are assigned.
        /// </summary>
        public Session(IKeyProvider keyProvider)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        }

        public Session(IKeyProvider keyProvider,
                       string userId,
                       string identityProvider,
                       ApiVersion apiVersion,
                       string sessionUuid,
                       string accessToken,
                       string refreshToken,
                       string sessionToken,
                       string sessionType = "my.welnodor",
                       bool? userHasRealIdentity = true)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException(nameof(userId));
            }

            if (string.IsNullOrEmpty(identityProvider))
            {
                throw new ArgumentNullException(nameof(identityProvider));
            }

            if (string.IsNullOrEmpty(sessionUuid))
            {
                throw new ArgumentNullException(nameof(sessionUuid));
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                throw new ArgumentNullException(nameof(accessToken));
            }

            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new ArgumentNullException(nameof(refreshToken));
            }

            if (string.IsNullOrEmpty(sessionToken))
            {
                throw new ArgumentNullException(nameof(sessionToken));
            }

            // The session type alone is optional: null or empty falls back to the parameter's
            // default value.
            if (string.IsNullOrEmpty(sessionType))
            {
                sessionType = "my.welnodor";
            }

            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));

            UserId = userId;
            IdentityProvider = identityProvider;
            ApiVersion = apiVersion ?? throw new ArgumentNullException(nameof(apiVersion));
            SessionUuid = sessionUuid;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            SessionToken = sessionToken;
            SessionType = sessionType;
            UserHasRealIdentity = userHasRealIdentity;
        }

        public long Id { get; set; }

        public long AccountId { get; set; }

        public string UserId { get; set; }

        public string IdentityProvider { get; set; }

        public ApiVersion ApiVersion { get; set; }

        public DateTimeOffset? LastModified { get; set; }

        public string SessionType { get; set; }

        public string SessionUuid { get; set; }

        public string SessionToken { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string Region { get; set; }

        public bool? UserHasRealIdentity { get; set; }

        public bool? IsRefreshTokenInvalid { get; set; }

        public bool? IsSessionTerminating { get; set; }

        public string SessionTerminationMessage { get; set; }

        public DateTimeOffset? LastRefresh { get; set; }

        public DateTimeOffset? LastLoginSuggestion { get; set; }

        /// <summary>
        /// Classifies the access token: a GUID string becomes Uuid, a string the JWT handler can
        /// read becomes Jwt, anything else reports Unknown.
        /// </summary>
        public TokenFormat AccessTokenFormat
        {
            get
            {
                // Unknown is never cached, so an unrecognized token is re-parsed on every read,
                // while a cached Uuid or Jwt value is kept even if AccessToken is assigned a
                // different token later.
                if (!_accessTokenFormat.HasValue &&
                    !string.IsNullOrEmpty(AccessToken))
                {
                    var isUuid = Guid.TryParse(AccessToken, out _);

                    if (isUuid)
                    {
                        _accessTokenFormat = TokenFormat.Uuid;
                    }
                    else
                    {
                        var isJwt = TryDecodeJwtToken(AccessToken, out _);

                        if (isJwt)
                        {
                            _accessTokenFormat = TokenFormat.Jwt;
                        }
                    }
                }

                return _accessTokenFormat ?? TokenFormat.Unknown;
            }
        }

        public bool ShouldRefreshToken()
        {
            return ShouldRefreshToken(null);
        }

        /// <summary>
        /// Tells whether the JWT access token is within the requested margin of its effective
        /// expiry; UUID, unknown or undecodable tokens, a refresh token marked invalid and a
        /// terminating session all give false.
        /// </summary>
        public bool ShouldRefreshToken(TimeSpan? desiredValidTimeOfAuthenticatonToken)
        {
            if (!SessionValidation.CanValidateSession(this))
            {
                return false;
            }

            switch (AccessTokenFormat)
            {
                case TokenFormat.Uuid:
                    return false;
                case TokenFormat.Jwt:
                    if (IsRefreshTokenInvalid == true)
                    {
                        return false;
                    }

                    if (IsSessionTerminating == true)
                    {
                        return false;
                    }

                    var isJwt = TryDecodeJwtToken(AccessToken, out var token);

                    if (!isJwt)
                    {
                        return false;
                    }

                    var now = DateTime.UtcNow;
                    var expirationTimeInUtc = TokenExpiryHelper.GetEffectiveExpiration(token.ValidTo, token.IssuedAt, TokenExpiryType.AccessToken);
                    // The margin is five minutes, or zero when TokenExpiryHelper disables the
                    // refresh threshold.
                    var validityThreshold = TokenExpiryHelper.ShouldDisableRefreshThreshold ? 0 : 5; //in Minutes

                    // A missing margin, or one no larger than the threshold, is raised to the
                    // threshold, so callers can only widen it.
                    if (!desiredValidTimeOfAuthenticatonToken.HasValue || desiredValidTimeOfAuthenticatonToken.Value.TotalMinutes <= validityThreshold)
                    {
                        desiredValidTimeOfAuthenticatonToken = TimeSpan.FromMinutes(validityThreshold);
                    }
                    // Example: effective expiry 12:00 UTC and no margin gives a five-minute
                    // margin, so the result turns true at 11:55; a 30-minute margin makes it true
                    // from 11:30.
                    return expirationTimeInUtc - desiredValidTimeOfAuthenticatonToken <= now;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reports expiry of the session token, not the access token, and treats an unvalidatable
        /// session as expired; it does not require the validation itself to have succeeded.
        /// </summary>
        public bool IsSessionExpired()
        {
            if (!SessionValidation.CanValidateSession(this))
            {
                return true;
            }

            var validation = new SessionValidation(this, _keyProvider);
            return validation.IsSessionExpired(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Returns DateTimeOffset.MinValue when the session cannot be validated; otherwise the
        /// session token's ValidTo as read from the JWT, which is stored even when its signature
        /// check fails.
        /// </summary>
        public DateTimeOffset GetSessionTokenExpirationTime()
        {
            if (!SessionValidation.CanValidateSession(this))
            {
                return DateTimeOffset.MinValue;
            }

            var validation = new SessionValidation(this, _keyProvider);
            return validation.SessionTokenExpirationTime;
        }

        public bool IsValid()
        {
            if (!SessionValidation.CanValidateSession(this))
            {
                return false;
            }

            var validation = new SessionValidation(this, _keyProvider);
            return validation.Succeeded;
        }

        /// <summary>
        /// Unlike the other checks it skips CanValidateSession, so missing tokens surface as a
        /// ValidationException listing the reasons.
        /// </summary>
        public void EnsureValid()
        {
            var validation = new SessionValidation(this, _keyProvider);
            validation.EnsureSucceeded();
        }

        public bool IsAccessTokenExpired()
        {
            if (!SessionValidation.CanValidateSession(this))
            {
                return true;
            }

            var validation = new SessionValidation(this, _keyProvider);

            if (!validation.Succeeded)
            {
                return true;
            }

            return validation.IsAccessTokenExpired(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Only parses the token: no signature, lifetime or issuer check is made, and any
        /// exception, including one for a null or malformed token, yields false with a null result.
        /// </summary>
        public static bool TryDecodeJwtToken(string token, out JwtSecurityToken result)
        {
            try
            {
                result = new JwtSecurityTokenHandler().ReadJwtToken(token);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
