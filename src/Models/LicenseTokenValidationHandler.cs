namespace Welnodor.WebPortalClient.Models
{
    /// <summary>
    /// The result is a plain int; compare it against LicenseTokenValidationResult.
    /// </summary>
    public delegate int LicenseTokenValidationHandler(string token);

    /// <summary>
    /// Codes fall in bands: -1 to -12 for general and software checks, -20s for machine GUID
    /// mismatches, -30 for the certificate, -48 to -50 for decoding, -60s for applications, -70s
    /// for serial number, -100s for time period, -120 for audience and -130 when a key has no token.
    /// </summary>
    public enum LicenseTokenValidationResult
    {
        NoTokenFound = -130,
        TokenAudienceMissingOrInvalid = -120,
        TokenTimePeriodErrorDueToInvalidSystemClock = -110,
        TokenTimePeriodTooLong = -103,
        TokenTimePeriodMissing = -102,
        TokenTimePeriodNotStartedYet = -101,
        TokenTimePeriodExpired = -100,
        TokenSerialNumberMismatch = -72,
        TokenSerialNumberMissingOrInvalid = -71,
        TokenSerialGUIDMissing = -70,
        ApplicationsMissing = -62,
        LicenseDetailsMissing = -61,
        ApplicationNotSupported = -60,
        DecodingError = -50,
        DecodingErrorLicenseDetails = -49,
        DecodingErrorApplications = -48,
        CertificateNotFound = -30,
        SotwareMachineGuidLMismatch = -21,
        SotwareMachineGuidNMismatch = -20,
        SoftwareLicenseKeyExpired = -12,
        SoftwareLicenseExpired = -11,
        SoftwareVersionBlocked = -10,
        SoftwareVersionTimePeriodNotStartedYet = -9,
        SoftwareVersionTimePeriodExpired = -8,
        SoftwareVersionNotAllowed = -7,
        SerialNumberNotInitialized = -6,
        UnauthorizedKey = -5,
        UnauthorizedData = -4,
        InvalidInputData = -3,
        NotImplemented = -2,
        UnknownError = -1,
        Success = 0
    }
}
