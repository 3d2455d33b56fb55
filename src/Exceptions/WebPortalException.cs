/*
 * Defines the exception hierarchy the web portal client throws. Every type derives from the
 * abstract WebPortalClientException, which derives from ApplicationException, so one catch of the
 * root handles any failure raised here. Some types carry extra state, such as a session id,
 * termination details, flags, an error code or an HTTP status. That state is set once in the
 * constructor and exposed read-only, except in the license-service family, whose properties stay
 * settable. Several types are internal, so code outside the assembly can catch those only through
 * a public base type.
 */
using System;
using System.Net;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Exceptions
{
    /// <summary>
    /// The root of the hierarchy. Its only constructor is internal, so new subclasses can be
    /// declared only where internal members are visible.
    /// </summary>
    public abstract class WebPortalClientException : System.ApplicationException
    {
        /// <summary>
        /// The inner exception defaults to null, so wrapping a cause is optional for every subclass
        /// that forwards it.
        /// </summary>
        internal WebPortalClientException(String message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }


    internal class GetApiResourcesFailedException : WebPortalClientException
    {
        public GetApiResourcesFailedException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    internal class SessionExpiredException : WebPortalClientException
    {
        /// <summary>
        /// Any Int64 is accepted as the session id, including zero or a negative value, because
        /// nothing here validates it.
        /// </summary>
        public SessionExpiredException(String message, Int64 sessionId, Exception innerException = null)
            : base(message, innerException)
        {
            SessionId = sessionId;
        }

        public Int64 SessionId { get; }
    }


    internal class SessionTerminatedException : WebPortalClientException
    {
        /// <summary>
        /// This overload leaves SessionId at 0, TerminationMessage null and
        /// IsTerminationAlreadyInProgress false. A catcher therefore cannot tell an unknown session
        /// from session 0 by SessionId alone.
        /// </summary>
        internal SessionTerminatedException(String message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The termination details are stored exactly as passed. The in-progress flag stays false
        /// unless the caller sets it.
        /// </summary>
        internal SessionTerminatedException(String message, Int64 sessionId, String terminationMessage,
            Boolean isTerminationAlreadyInProgress = false, Exception innerException = null)
            : base(message, innerException)
        {
            SessionId = sessionId;
            TerminationMessage = terminationMessage;
            IsTerminationAlreadyInProgress = isTerminationAlreadyInProgress;
        }

        public Int64 SessionId { get; }

        public String TerminationMessage { get; }

        public Boolean IsTerminationAlreadyInProgress { get; }
    }


    internal class InvalidSignatureException : WebPortalClientException
    {
        public InvalidSignatureException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    internal class ValidationException : WebPortalClientException
    {
        internal ValidationException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    internal class SingleSignOnFailedException : WebPortalClientException
    {
        /// <summary>
        /// UnauthorizedError stays false unless the caller passes true, so a handler can branch on
        /// it to separate authorization failures from other sign-on failures.
        /// </summary>
        public SingleSignOnFailedException(String message, Boolean unauthorizedError = false,
            Exception innerException = null)
            : base(message, innerException)
        {
            UnauthorizedError = unauthorizedError;
        }

        public Boolean UnauthorizedError { get; }
    }


    /// <summary>
    /// This is public and is the base of WebView2RuntimeNotFoundException, so catching it also
    /// catches a missing runtime.
    /// </summary>
    public class WebPortalClientConfigurationException : WebPortalClientException
    {
        internal WebPortalClientConfigurationException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    public class EndpointNotDefinedException : WebPortalClientException
    {
        internal EndpointNotDefinedException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    public class CreateCloudOperationAbortedException : WebPortalClientException
    {
        public CreateCloudOperationAbortedException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }


    public class GetCloudOperationStatusAbortedException : WebPortalClientException
    {
        public GetCloudOperationStatusAbortedException(String message, Exception innerException = null) : base(
            message, innerException)
        {
        }
    }

    /// <summary>
    /// The abstract base for license-service failures. ErrorReportingAdditionalMessage defaults to
    /// an empty string rather than null, and UserLoginRequired defaults to false.
    /// </summary>
    public abstract class LicenseServiceException : WebPortalClientException
    {
        public LicenseServiceException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorReportingAdditionalMessage = errorReportingAdditionalMessage;
            UserLoginRequired = userLoginRequired;
        }

        /// <summary>
        /// Unlike the get-only properties elsewhere in this file, the two license-service
        /// properties have public setters, so any code holding the exception can change them after
        /// it is constructed.
        /// </summary>
        public String ErrorReportingAdditionalMessage { get; set; }

        public Boolean UserLoginRequired { get; set; }
    }

    public class FetchLicenseTokensMetaDataFailedException : LicenseServiceException
    {
        public FetchLicenseTokensMetaDataFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    /// <summary>
    /// This is the only internal type in the license-service family. Outside the assembly it can be
    /// caught only as LicenseServiceException or WebPortalClientException.
    /// </summary>
    internal class FetchLicenseKeysFailedException : LicenseServiceException
    {
        public FetchLicenseKeysFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class ActivateLicenseKeyFailedException : LicenseServiceException
    {
        /// <summary>
        /// Three independent outcome flags each default to false. Nothing here stops more than one
        /// from being true at once, so handlers should not assume the flags exclude each other.
        /// </summary>
        public ActivateLicenseKeyFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Boolean licenseKeyNotFound = false,
            Boolean licenseKeyAlreadyActivated = false, Boolean licenseOrLicenseKeyAlreadyExpired = false,
            Exception innerException = null)
            : base(message, errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
            LicenseKeyNotFound = licenseKeyNotFound;
            LicenseKeyAlreadyActivated = licenseKeyAlreadyActivated;
            LicenseOrLicenseKeyAlreadyExpired = licenseOrLicenseKeyAlreadyExpired;
        }

        public Boolean LicenseKeyNotFound { get; set; }

        public Boolean LicenseKeyAlreadyActivated { get; set; }

        public Boolean LicenseOrLicenseKeyAlreadyExpired { get; set; }
    }

    public class DownloadLicenseTokenFailedException : LicenseServiceException
    {
        public DownloadLicenseTokenFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class CreateDynamicLicenseFailedException : LicenseServiceException
    {
        public CreateDynamicLicenseFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class CreateLicenseTokenFailedException : LicenseServiceException
    {
        public CreateLicenseTokenFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class RefreshLicenseTokenFailedException : LicenseServiceException
    {
        public RefreshLicenseTokenFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class UpgradeLicenseTokenFailedException : LicenseServiceException
    {
        public UpgradeLicenseTokenFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }

    public class SelectLicenseKeyFailedException : LicenseServiceException
    {
        public SelectLicenseKeyFailedException(String message, String errorReportingAdditionalMessage = "",
            Boolean userLoginRequired = false, Exception innerException = null) : base(message,
            errorReportingAdditionalMessage, userLoginRequired, innerException)
        {
        }
    }


    /// <summary>
    /// ValidationResult keeps whatever result the thrower passes; no null check is made.
    /// </summary>
    public class InvalidLicenseTokenException : WebPortalClientException
    {
        public InvalidLicenseTokenException(String message,
            LicenseTokenValidationResult validationResult,
            Exception innerException = null) : base(message, innerException)
        {
            ValidationResult = validationResult;
        }

        public LicenseTokenValidationResult ValidationResult { get; }
    }


    public class SoftwareLicenseRejectedException : WebPortalClientException
    {
        public SoftwareLicenseRejectedException(String message, Exception innerException = null) : base(
            message, innerException)
        {
        }

        /// <summary>
        /// ErrorCode is nullable. The message-only constructor leaves it null, while this overload
        /// sets it, so a null value means no code was supplied rather than code 0.
        /// </summary>
        public SoftwareLicenseRejectedException(String message, Int32 errorCode, Exception innerException = null) : base(
            message, innerException)
        {
            ErrorCode = errorCode;
        }

        public Int32? ErrorCode { get; }
    }

    public class VerifyCaseOrderException : WebPortalClientException
    {
        /// <summary>
        /// This chains to the status-code overload with null, so ServerStatusCode is null whenever
        /// no HTTP status was given.
        /// </summary>
        internal VerifyCaseOrderException(String message, Exception innerException = null) : this(message, null,
            innerException)
        {
        }

        internal VerifyCaseOrderException(String message, HttpStatusCode? serverStatusCode,
            Exception innerException = null) : base(message, innerException)
        {
            ServerStatusCode = serverStatusCode;
        }

        public HttpStatusCode? ServerStatusCode { get; }
    }

    /// <summary>
    /// The base for the corrupt, decryption, delete and encryption data-store failures, so a single
    /// catch of it covers all four.
    /// </summary>
    public class DataStoreException : WebPortalClientException
    {
        internal DataStoreException(String message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class DataStoreCorruptException : DataStoreException
    {
        internal DataStoreCorruptException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }

    public class DataStoreDecryptionFailedException : DataStoreException
    {
        internal DataStoreDecryptionFailedException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }

    public class DataStoreDeleteException : DataStoreException
    {
        internal DataStoreDeleteException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }

    public class DataStoreEncryptionFailedException : DataStoreException
    {
        internal DataStoreEncryptionFailedException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }

    /// <summary>
    /// It derives from the configuration exception rather than directly from the root, so a missing
    /// runtime is reported as a configuration problem.
    /// </summary>
    public class WebView2RuntimeNotFoundException : WebPortalClientConfigurationException
    {
        /// <summary>
        /// "Exception with specified message and optional inner Exception instance"
        /// </summary>
        public WebView2RuntimeNotFoundException(String message, Exception innerException = null) :
            base(message, innerException)
        {
        }
    }

    public class LoginFlowNotSupportedException : WebPortalClientException
    {
        /// <summary>
        /// "Exception with specified message and optional inner Exception instance"
        /// </summary>
        public LoginFlowNotSupportedException(String message, Exception innerException = null) :
            base(message, innerException)
        {
        }
    }

    public class FailedRequestException : WebPortalClientException
    {
        /// <summary>
        /// "Exception with specified message and optional inner Exception instance"
        /// </summary>
        public FailedRequestException(String message, Exception innerException = null) : base(message,
            innerException)
        {
        }
    }
}
