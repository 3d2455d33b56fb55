/*
 * Decodes a session's session token and checks that the access token is a readable UUID or JWT,
 * that the session token is signed by a provider key and within its lifetime, that it carries a
 * subject matching a JWT access token's, and that its ref_tkn and sid claims match the stored
 * refresh token and session UUID. All work happens in the constructor, which records each outcome
 * in a flag and collects exceptions; Succeeded combines the flags, and the error methods turn
 * false flags and collected exceptions into messages.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using Microsoft.IdentityModel.Tokens;

namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// This class has the responsibility to validate the session tokens stored in Session.
    /// </summary>
    public sealed class SessionValidation
    {
        /// <summary>
        /// Failures gathered during construction; their messages, inner exceptions included, are
        /// appended after the flag messages in GetValidationErrors.
        /// </summary>
        private readonly List<Exception> _exceptions = new List<Exception>();

        // Read from the access token by ValidateAccessToken; stays null unless it decodes as a JWT.
        private string _accessTokenSubject;

        /// <summary>
        /// An ArgumentException from reading the session token, such as for a null token, is
        /// caught; every flag then keeps its default false and the times keep their default value.
        /// </summary>
        public SessionValidation(Session session, IKeyProvider keyProvider)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var token = tokenHandler.ReadJwtToken(session.SessionToken);
                Validate(session, keyProvider, token);
            }
            catch (ArgumentException e)
            {
                _exceptions.Add(e);
                IsSessionTokenValid = false;
            }
        }

        public bool Succeeded => IsAccessTokenValid && IsRefreshTokenValid && IsSessionTokenValid && IsSessionIdValid && IsSubjectValid;

        public bool Failed => !Succeeded;

        public bool IsRefreshTokenValid { get; private set; }

        public bool IsAccessTokenValid { get; private set; }

        public bool IsSessionTokenValid { get; private set; }

        public bool IsSessionIdValid { get; private set; }

        public bool IsSubjectValid { get; private set; }

        public DateTimeOffset AccessTokenExpirationTime { get; private set; }

        public DateTimeOffset AccessTokenCreateTime { get; private set; }

        public DateTimeOffset SessionTokenExpirationTime { get; private set; }

        public DateTimeOffset SessionTokenCreateTime { get; private set; }

        /// <summary>
        /// Compares against TokenExpiryHelper's effective session-token expiry and counts a time
        /// exactly equal to it as not yet expired.
        /// </summary>
        public bool IsSessionExpired(DateTimeOffset now)
        {
            var effectiveExpiration = TokenExpiryHelper.GetEffectiveExpiration(
                SessionTokenExpirationTime,
                SessionTokenCreateTime,
                TokenExpiryType.SessionToken);

            return now > effectiveExpiration;
        }

        public bool IsAccessTokenExpired(DateTimeOffset now)
        {
            var effectiveExpiration = TokenExpiryHelper.GetEffectiveExpiration(
                AccessTokenExpirationTime,
                AccessTokenCreateTime,
                TokenExpiryType.AccessToken);

            return now > effectiveExpiration;
        }

        /// <summary>
        /// Throws a ValidationException carrying all reasons joined by spaces; a failed validation
        /// always has at least one false flag and therefore a non-empty reason.
        /// </summary>
        public void EnsureSucceeded()
        {
            if (Succeeded)
            {
                return;
            }

            var reason = GetValidationErrorMessage();

            if (!string.IsNullOrEmpty(reason))
            {
                throw new ValidationException($"The session validation failed. Reason: {reason}");
            }
        }

        public string GetValidationErrorMessage()
        {
            var validationErrors = GetValidationErrors();
            
            if (validationErrors.Length == 0)
            {
                return "";
            }
            
            return string.Join(" ", validationErrors);
        }

        /// <summary>
        /// Order is fixed: session id, session token, refresh token, access token, subject, then
        /// exception messages; for example a bad signature alone gives the session-token message
        /// followed by each collected exception's text.
        /// </summary>
        public string[] GetValidationErrors()
        {
            var strings = new List<string>();

            if (!IsSessionIdValid)
            {
                strings.Add("The session id is invalid.");
            }

            if (!IsSessionTokenValid)
            {
                strings.Add("The session token is invalid.");
            }

            if (!IsRefreshTokenValid)
            {
                strings.Add("The refresh token is invalid.");
            }

            if (!IsAccessTokenValid)
            {
                strings.Add("The access token is invalid.");
            }

            if (!IsSubjectValid)
            {
                strings.Add("Access token and session token provide different subject values.");
            }

            strings.AddRange(_exceptions.Select(ExceptionHelper.GetExceptionMessageIncludingInnerExceptions));
            return strings.ToArray();
        }

        /// <summary>
        /// False for a null session or when any of the session token, access token, refresh token
        /// or session UUID is null or empty; Session's checks call this before constructing a
        /// validation.
        /// </summary>
        public static bool CanValidateSession(Session session)
        {
            return !(session == null || 
                     string.IsNullOrEmpty(session.SessionToken) || 
                     string.IsNullOrEmpty(session.AccessToken) || 
                     string.IsNullOrEmpty(session.RefreshToken) ||
                     string.IsNullOrEmpty(session.SessionUuid));
        }

        /// <summary>
        /// The access token goes first because it sets _accessTokenSubject, which the subject check
        /// below compares against.
        /// </summary>
        private void Validate(Session session, IKeyProvider keyProvider, JwtSecurityToken sessionToken)
        {
            ValidateAccessToken(session);
            ValidateSessionToken(session, keyProvider, sessionToken);

            // The session token must carry a subject; it must equal the access token's only when
            // the access token is a JWT, so a UUID access token passes with any non-empty subject.
            IsSubjectValid = !string.IsNullOrEmpty(sessionToken.Subject) &&
                             (session.AccessTokenFormat != TokenFormat.Jwt ||
                              _accessTokenSubject == sessionToken.Subject);
            // The ref_tkn and sid claims must be non-empty, non-zero GUIDs equal to the stored
            // refresh token and session UUID; a missing claim reads as the empty default and
            // fails.
            IsRefreshTokenValid = IsValidUuid(GetClaimValueOrDefault(sessionToken.Claims, "ref_tkn"), session.RefreshToken);
            IsSessionIdValid = IsValidUuid(GetClaimValueOrDefault(sessionToken.Claims, "sid"), session.SessionUuid);
        }

        private string GetClaimValueOrDefault(IEnumerable<Claim> claims, string type, string @default = "")
        {
            var claim = claims.FirstOrDefault(claim => claim.Type == type);

            if (claim == null)
            {
                return @default;
            }

            return claim.Value;
        }

        /// <summary>
        /// Compares parsed GUIDs rather than strings, so the same GUID in different letter case or
        /// with braces still matches; a null comparand checks only the value's form, and a
        /// comparand that does not parse fails.
        /// </summary>
        private bool IsValidUuid(string value, string comparand = null)
        {
            if (string.IsNullOrEmpty(value)) {
                return false;
            }

            if (!Guid.TryParse(value, out var guid) || guid == Guid.Empty)
            {
                return false;
            }

            return comparand == null || Guid.TryParse(comparand, out var comparandGuid) && guid == comparandGuid;
        }
        
        private void ValidateAccessToken(Session session)
        {
            if (string.IsNullOrEmpty(session.AccessToken))
            {
                IsAccessTokenValid = false;
                return;
            }

            // A UUID access token is valid with create and expiry times at
            // DateTimeOffset.MaxValue; a JWT is valid if it decodes, supplying ValidTo, IssuedAt
            // and Subject; Unknown is invalid. No signature is checked for the access token.
            switch (session.AccessTokenFormat)
            {
                case TokenFormat.Uuid:
                    AccessTokenCreateTime = DateTimeOffset.MaxValue;
                    AccessTokenExpirationTime = DateTimeOffset.MaxValue;
                    IsAccessTokenValid = true;
                    break;
                case TokenFormat.Jwt:
                    var isJwt = Session.TryDecodeJwtToken(session.AccessToken, out var token);

                    if (isJwt)
                    {
                        AccessTokenExpirationTime = token.ValidTo;
                        AccessTokenCreateTime = token.IssuedAt;
                        _accessTokenSubject = token.Subject;
                        IsAccessTokenValid = true;
                    }
                    else
                    {
                        IsAccessTokenValid = false;
                    }

                    break;
                case TokenFormat.Unknown:
                default:
                    IsAccessTokenValid = false;
                    break;
            }
        }

        private void ValidateSessionToken(Session session, IKeyProvider keyProvider, JwtSecurityToken token)
        {
            // The times are stored before any check, so SessionTokenExpirationTime is available
            // even when the token fails validation.
            SessionTokenExpirationTime = token.ValidTo;
            SessionTokenCreateTime = token.IssuedAt;

            if (string.IsNullOrEmpty(token.SignatureAlgorithm))
            {
                _exceptions.Add(new ValidationException($"The session token does not provide a signature algorithm."));
                IsSessionTokenValid = false;
                return;
            }

            // An exception other than a per-key SecurityTokenException, from the key provider or
            // the handler, ends both passes and is recorded alone, without the per-key failures
            // gathered so far.
            try
            {
                var exceptions = new List<Exception>();
                // Keys chosen for the token's issue time are tried first and the full key set only
                // if none of them validates; the || skips the second call once the first succeeds.
                IsSessionTokenValid =
                    ValidateSessionTokenClaimsAndSignature(session, exceptions, keyProvider.GetPublicKeyCandidates(token.IssuedAt)) ||
                    ValidateSessionTokenClaimsAndSignature(session, exceptions, keyProvider.GetPublicKeys());

                // Per-key failures are kept only when both passes fail, so a token that validates
                // on the second pass leaves no exceptions behind.
                if (!IsSessionTokenValid)
                {
                    _exceptions.AddRange(exceptions);
                }
            }
            catch (KeyNotFoundException e)
            {
                _exceptions.Add(e);
                IsSessionTokenValid = false;
            }
            catch (Exception e)
            {
                _exceptions.Add(e);
                IsSessionTokenValid = false;
            }
        }

        private bool ValidateSessionTokenClaimsAndSignature(Session session, ICollection<Exception> exceptions, IReadOnlyList<SecurityKey> publicKeys)
        {
            // Any stops at the first key that validates; every failing key before it adds one
            // exception to the shared list.
            return publicKeys.Any(publicKey => ValidateSessionTokenClaimsAndSignature(session, exceptions, publicKey));
        }

        private bool ValidateSessionTokenClaimsAndSignature(Session session, ICollection<Exception> exceptions, SecurityKey publicKey)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var token = session.SessionToken;

                // Lifetime and signature are checked and an expiration time is required, so an
                // expired session token counts as invalid; issuer and audience are not validated,
                // and every resolver returns only the key under test, so the token's key id does
                // not select the key.
                tokenHandler.ValidateToken(
                    token,
                    new TokenValidationParameters
                    {
                        ValidateAudience = false,
                        ValidateIssuer = false,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,

                        RequireAudience = true,
                        RequireExpirationTime = true,
                        RequireSignedTokens = true,

                        IssuerSigningKeys = new [] { publicKey },

                        IssuerSigningKeyResolver = (s, securityToken, kid, parameters) => new [] { publicKey },
                        IssuerSigningKeyResolverUsingConfiguration = (s, securityToken, kid, parameters, configuration) => new [] { publicKey }
                    },
                    out var _);

                return true;
            }
            catch (SecurityTokenException e)
            {
                exceptions.Add(e);
                return false;
            }
        }
    }
}
