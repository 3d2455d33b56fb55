/*
 * Wraps a license JWT and answers questions about its validity, expiry and claims, and whether to
 * refresh or upgrade it. Validation is lazy and runs at most once. The first member that needs it
 * decodes the token without verifying the signature and asks the injected handler for a result
 * code. The decoded token, the result and a validity flag are then cached, so validity never
 * changes for this instance. Refresh and upgrade decisions build on that cached validity and on
 * the nrbf, jti, expiry and machine claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Welnodor.WebPortalClient.Models
{
    public class LicenseToken
    {
        private readonly LicenseTokenValidationHandler _validationHandler;
        /// <summary>
        /// Set by EnsureTokenIsValidated. It stays null before validation and also when the JWT
        /// could not be decoded.
        /// </summary>
        private JwtSecurityToken _token;
        /// <summary>
        /// Null means validation has not run yet. Once set, it is never reset.
        /// </summary>
        private LicenseTokenValidationResult? _validationResult;
        private bool? _isValid;

        public LicenseToken(string jwtToken, LicenseTokenValidationHandler validationHandler)
        {
            Jwt = jwtToken;
            _validationHandler = validationHandler ?? throw new ArgumentNullException(nameof(validationHandler));
        }

        public string Jwt { get; private set; }

        public LicenseTokenValidationResult ValidationResult
        {
            get
            {
                if (_validationResult == null)
                {
                    EnsureTokenIsValidated();
                }

                return _validationResult.Value;
            }
        }

        public bool IsValid(bool allowExpiredToken = false)
        {
            // An expired token is acceptable only on request. An empty list makes the other
            // overload return the cached flag alone.
            var acceptableValidationResults = new List<LicenseTokenValidationResult>();
            if (allowExpiredToken)
            {
                acceptableValidationResults.Add(LicenseTokenValidationResult.TokenTimePeriodExpired);
            }

            return IsValid(acceptableValidationResults.ToArray());
        }

        public bool IsValid(params LicenseTokenValidationResult[] acceptableValidationResults)
        {
            if (_isValid == null)
            {
                EnsureTokenIsValidated();
            }

            if (acceptableValidationResults == null || acceptableValidationResults.Length == 0)
            {
                return _isValid.Value;
            }

            // A listed result code also counts as valid. For example, a token whose result is
            // TokenTimePeriodExpired fails the flag but passes IsValid(allowExpiredToken: true).
            return _isValid.Value || acceptableValidationResults.Contains(_validationResult.Value);
        }

        public bool IsInvalidBecauseOfTimeRelatedIssue()
        {
            var validationResult = ValidationResult;

            // These are the five time-based results: token period not started or expired, software
            // version period not started, license expired, and license key expired.
            return validationResult == LicenseTokenValidationResult.TokenTimePeriodNotStartedYet ||
                   validationResult == LicenseTokenValidationResult.TokenTimePeriodExpired ||
                   validationResult == LicenseTokenValidationResult.SoftwareVersionTimePeriodNotStartedYet ||
                   validationResult == LicenseTokenValidationResult.SoftwareLicenseExpired ||
                   validationResult == LicenseTokenValidationResult.SoftwareLicenseKeyExpired;
        }

        public TimeSpan MaxAllowedClockSkew => TimeSpan.FromMinutes(15.0); // https://jwt.io/introduction states "15 minutes"

        public bool IsLicenseOrLicenseKeyExpiredBasedOnValidationResult =>
            IsLicenseExpiredBasedOnValidationResult || IsLicenseKeyExpiredBasedOnValidationResult;

        public bool IsLicenseExpiredBasedOnValidationResult =>
            ValidationResult == LicenseTokenValidationResult.SoftwareLicenseExpired;

        public bool IsLicenseKeyExpiredBasedOnValidationResult =>
            ValidationResult == LicenseTokenValidationResult.SoftwareLicenseKeyExpired;

        public bool IsTokenTimePeriodNotStartedYetBasedOnValidationResult =>
            ValidationResult == LicenseTokenValidationResult.TokenTimePeriodNotStartedYet;

        public bool IsLicenseTimePeriodNotStartedYetBasedOnValidationResult =>
            ValidationResult == LicenseTokenValidationResult.SoftwareVersionTimePeriodNotStartedYet;

        public bool ShouldRefresh(TimeSpan? desiredValidTimeOfToken, DateTimeOffset? UtcNowCorrectedByServerTime)
        {
            if (!IsValid(allowExpiredToken: true))
            {
                // invalid tokens should not be refreshed at this point
                return false;
            }

            var maxAllowedClockSkew = MaxAllowedClockSkew;

            // The margin is one minute against a server-corrected time. Against the local clock it
            // is one minute less than MaxAllowedClockSkew, which is 14 minutes, and it never drops
            // below zero.
            if (UtcNowCorrectedByServerTime != null)
            {
                maxAllowedClockSkew = TimeSpan.FromMinutes(1.0);
            }
            else
            {
                maxAllowedClockSkew = TimeSpan.FromMinutes(
                    Math.Max(MaxAllowedClockSkew.TotalMinutes - 1.0, 0.0));
            }

            var nowToCheck = UtcNowCorrectedByServerTime ?? DateTimeOffset.UtcNow;
            var timeWhenRefreshIsAllowed = NoRefreshBefore() ?? DateTimeOffset.MinValue;
            // No refresh while now plus the margin is still before the nrbf time. A token without
            // nrbf gets MinValue and is never held back here. For example, nrbf 12:30 with a
            // corrected now of 12:00 gives 12:01 < 12:30, so no refresh.
            if (nowToCheck + maxAllowedClockSkew < timeWhenRefreshIsAllowed)
            {
                return false;
            }

            // A missing expiry becomes MinValue, which lets the check below allow the refresh.
            var expirationDateOfToken = ExpirationDate() ?? DateTimeOffset.MinValue;
            var timePeriodUntilWeHighlyRecommendRefreshing =
                desiredValidTimeOfToken ?? TimeSpan.FromMinutes(1); // 1 minute
            // Refresh once now plus the desired remaining validity (one minute by default) reaches
            // expiry plus the margin. With expiry 12:00, a desired 5 minutes and a corrected now
            // of 11:50, 11:55 < 12:01, so wait. At 11:57, 12:02 is not less, so refresh.
            if ((nowToCheck + timePeriodUntilWeHighlyRecommendRefreshing) <
                (expirationDateOfToken + maxAllowedClockSkew))
            {
                // do not try to refresh the token if we have enough time to wait with the refresh
                return false;
            }

            return true;
        }

        public bool ShouldUpgrade(string machineGuidN)
        {
            // should not happen, but still validate the parameter value
            if (string.IsNullOrEmpty(machineGuidN))
            {
                return false;
            }

            // never try a upgrade when the token is not valid
            if (!IsValid(allowExpiredToken: true))
            {
                return false;
            }

            // tokens without a token id (jti) can not be upgraded as we need the token id to download a new token
            if (string.IsNullOrEmpty(Jti()))
            {
                return false;
            }

            // if this claim exist do not try to upgrade as we have already bound this license key to a machine
            // note: a user can't change the claim "welnodorMachineGuidN" as the token is signed by the license server
            // therefore, users can't try to upgrade this license key to another machine
            if (!string.IsNullOrEmpty(MachineGuidN()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Claim readers return an empty string, not null, when the token could not be decoded or
        /// lacks the claim.
        /// </summary>
        public string LicenseKey()
        {
            return GetClaimValueOrDefault("licenseKey");
        }

        public string Subject()
        {
            return GetClaimValueOrDefault("sub");
        }

        public string Jti()
        {
            return GetClaimValueOrDefault("jti");
        }

        /// <summary>
        /// the date at which the token was created
        /// </summary>
        public DateTime IssuedAt()
        {
            EnsureTokenIsValidated();
            // An undecodable token reports DateTime.MinValue.
            if (_token == null)
                return DateTime.MinValue;

            return _token.IssuedAt;
        }

        public string MachineGuidN()
        {
            return GetClaimValueOrDefault("welnodorMachineGuidN");
        }

        public DateTimeOffset? ExpirationDate()
        {
            EnsureTokenIsValidated();
            if (_token == null)
                return null;

            // IsExpired(DateTimeOffset) makes this same helper call, so both members use the same
            // effective expiry.
            return Welnodor.WebPortalClient.Internal.TokenExpiryHelper.GetEffectiveExpiration(
                _token.ValidTo,
                _token.IssuedAt,
                Welnodor.WebPortalClient.Internal.TokenExpiryType.LicenseToken);
        }

        /// <summary>
        /// An undecodable token yields null, which falls back to false here.
        /// </summary>
        public bool IsExpired()
        {
            // don't allow expired tokens to be successfully validated
            return IsExpired(DateTimeOffset.UtcNow) ?? false;
        }

        /// <summary>
        /// The comparison is strict, so the token is not expired at the exact effective-expiry
        /// instant. Returns null when no decoded token exists.
        /// </summary>
        public bool? IsExpired(DateTimeOffset now)
        {
            EnsureTokenIsValidated();
            if (_token == null)
                return null;

            // Use consolidated expiration logic for license tokens
            DateTimeOffset effectiveExpiration = Welnodor.WebPortalClient.Internal.TokenExpiryHelper.GetEffectiveExpiration(
                _token.ValidTo,
                _token.IssuedAt,
                Welnodor.WebPortalClient.Internal.TokenExpiryType.LicenseToken);

            // don't allow expired tokens to be successfully validated
            return now > effectiveExpiration; 
        }

        public DateTimeOffset? NoRefreshBefore()
        {
            var notRefreshBefore = GetClaimValueOrDefault("nrbf");
            // nrbf is read as whole Unix epoch seconds. A missing or non-numeric value gives null
            // instead of an error.
            if (!string.IsNullOrEmpty(notRefreshBefore) && long.TryParse(notRefreshBefore, out long epochTime))
            {
                return DateTimeOffset.FromUnixTimeSeconds(epochTime);
            }

            return null;
        }

        private string GetClaimValueOrDefault(string type, string defaultValue = "")
        {
            EnsureTokenIsValidated();
            if (_token == null)
                return defaultValue;

            // If several claims share the type, the first one wins.
            var claim = _token.Claims.FirstOrDefault(claim => claim.Type == type);
            if (claim == null)
                return defaultValue;

            return claim.Value;
        }

        private void EnsureTokenIsValidated()
        {
            if (_validationResult == null)
            {
                _validationResult = ValidateToken(out var token);
                _token = token;
                // Valid only when the JWT decoded and the handler returned Success or
                // SoftwareVersionBlocked.
                _isValid = _token != null && IsSuccessResultButAllowSoftwareVersionBlocked(_validationResult.Value);
            }
        }

        private bool IsSuccessResultButAllowSoftwareVersionBlocked(LicenseTokenValidationResult result)
        {
            // as we trust in the server returning the result results and thus do not need to verify a second time
            return result == LicenseTokenValidationResult.Success ||
                   result == LicenseTokenValidationResult.SoftwareVersionBlocked;
        }

        private LicenseTokenValidationResult ValidateToken(out JwtSecurityToken token)
        {
            try
            {
                var jwtHandler = new JwtSecurityTokenHandler();
                token = jwtHandler.ReadJwtToken(Jwt);
                // The handler receives the raw JWT string. A returned code that is not a defined
                // enum value becomes UnknownError.
                var validationErrorCode = _validationHandler(Jwt);

                return Enum.IsDefined(typeof(LicenseTokenValidationResult), validationErrorCode)
                    ? (LicenseTokenValidationResult)validationErrorCode
                    : LicenseTokenValidationResult.UnknownError;
            }
            catch (Exception)
            {
                // Any failure, in decoding or inside the handler, is reported as DecodingError
                // with no token. This leaves the token invalid.
                token = null;
                return LicenseTokenValidationResult.DecodingError;
            }
        }
    }
}
