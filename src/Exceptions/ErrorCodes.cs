/*
 * Collects string error codes that identify where a failure happened. The value prefixes group
 * them into the local database store, web-portal sign-in and client start-up, named service
 * operations, web view loading, and license evaluation. Because the codes are const strings, each
 * value is compiled directly into the code that references it.
 */
namespace Welnodor.WebPortalClient.Exceptions
{
    static class ErrorCodes
    {
        /// <summary>
        /// Codes prefixed DB cover the local store. They start with initialization and migration,
        /// then give write, read, delete, serialization and encryption failures for each stored
        /// data kind.
        /// </summary>
        public const string InitializeDatabaseFailed = "DBInit";
        public const string DatabaseMigrationFailed = "DBMigrate";
        public const string WriteClientFailed = "DBWriteClient";
        public const string WriteUserAccountFailed = "DBWriteAcc";
        public const string WriteUserDetailsFailed = "DBWriteUserDetails";
        public const string WriteSessionFailed = "DBWriteSession";
        public const string WriteApiResourcesFailed = "DBWriteApiRes";
        public const string WriteActiveUserAccountFailed = "DBWriteActiveAcc";
        public const string WriteEventFailed = "DBWriteEvent";
        public const string WriteLicenseKeyFailed = "DBWriteLicenseKey";
        public const string WriteActiveLicenseKeyFailed = "DBWriteActiveLicenseKey";
        public const string ReadClientFailed = "DBReadClient";
        public const string ReadActiveUserAccountFailed = "DBReadActiveAcc";
        public const string ClearActiveUserAccountFailed = "DBClearActiveAcc";
        public const string ReadUserAccountFailed = "DBReadAcc";
        public const string ReadUserDetailsFailed = "DBReadUserDetails";
        public const string ReadSessionDataFailed = "DBReadSessionData";
        public const string ReadEventFailed = "DBReadEvent";
        public const string ReadApiResourcesFailed = "DBReadApiRes";
        public const string ReadLastActiveSessionFailed = "DBReadLASession";
        /// <summary>
        /// Each Disposed variant separates a read that failed because the store was already
        /// disposed from an ordinary failure of the same read.
        /// </summary>
        public const string ReadLastActiveSessionFailedBecauseStoreIsDisposed = "DBReadLASessionDisposed";
        public const string ReadActiveSessionsFailed = "DBReadASessions";
        public const string ReadActiveSessionsFailedBecauseStoreIsDisposed = "DBReadASessionsDisposed";
        public const string ReadTableListFailed = "DBReadTableList";
        public const string ReadLicenseKeyFailed = "DBReadLicenseKey";
        public const string ReadActiveLicenseKeyFailed = "DBReadActiveLicenseKey";
        public const string DeleteAccountSessionsFailed = "DBDeleteAccountSessions";
        public const string DeleteSessionDataFailed = "DBDeleteSessionData";
        public const string DeleteUserAccountFailed = "DBDeleteAcc";
        public const string DeleteUserDetailsFailed = "DBDeleteUserDetails";
        public const string DeleteLicenseKeyFailed = "DBDeleteLicenseKey";
        public const string DeleteLicenseKeysForAccountFailed = "DBDeleteLicenseKeysForAccount";
        /// <summary>
        /// Serialize and Deserialize codes mostly come in pairs for each data kind, so a failure in
        /// either conversion direction can be told apart.
        /// </summary>
        public const string SerializeUserDetailsFailed = "DBSerializeUserDetails";
        public const string DeserializeUserDetailsFailed = "DBDeserializeUserDetails";
        public const string SerializeUserAccountFailed = "DBSerializeAcc";
        public const string DeserializeUserAccountFailed = "DBDeserializeAcc";
        public const string DeserializeSessionDataFailed = "DBDeserializeSession";
        public const string SerializeApiResourcesFailed = "DBSerializeApiResources";
        public const string DeserializeApiResourcesFailed = "DBDeserializeApiResources";
        public const string DeserializeLicenseKeyDataFailed = "DBDeserializeLicenseKeyData";
        public const string SerializeEventFailed = "DBSerializeEvent";
        public const string DeserializeEventFailed = "DBDeserializeEvent";
        public const string SerializeSessionFailed = "DBSerializeSession";
        public const string SerializeLicenseKeyDataFailed = "DBSerializeLicenseKeyData";
        public const string DataEncryptionFailed = "DBDataEncrypt";
        public const string DataDecryptionFailed = "DBDataDescript";
        public const string EnsureDirectoryExistsFailed = "DBMKDir";
        public const string DatabaseCorrupt = "DBCorrupt";
        public const string DatabaseResetFailed = "DBReset";
        public const string DatabaseDecryptionFailed = "DBDecrypt";
        /// <summary>
        /// Codes prefixed WPS cover a missing or outdated web view runtime, user login, maintenance
        /// mode and opening the profile in a browser.
        /// </summary>
        public const string WebViewRuntimeNotFound = "WPSWebviewRTNotFound";
        public const string WebViewRuntimeOutOfDate = "WPSWebviewRTOutOfDate";
        public const string UserLoginFailed = "WPSUserLogin";
        public const string MaintenanceMode = "WPSMaintenance";
        public const string OpenProfileInBrowser = "WPSOpenProfileInBrowser";
        /// <summary>
        /// Codes prefixed WPC cover client init and start, setting the active user, and failures
        /// inside the session-expired, token-refresh-failed and session-terminated event handlers.
        /// </summary>
        public const string InitFailed = "WPCInit";
        public const string StartFailed = "WPCStart";
        public const string SetActiveUserFailed = "WPCSetActiveUser";
        public const string SessionExpiredEventHandlerFailed = "WPCOnSessionExpired";
        public const string TokenRefreshFailedEventHandlerFailed = "WPCOnTokenRefreshFailed";
        public const string SessionTerminatedEventHandlerFailed = "WPCOnSessionTerminatedFailed";
        /// <summary>
        /// From here on, most values follow the pattern Class_Method or Class_Method_Cause, naming
        /// the service and operation that failed. The cause suffix separates request, database,
        /// token validation and exception failures of the same operation.
        /// </summary>
        public const string LoginAccountFailed = "AccountService_LoginAccount";
        public const string LoginAccountFailedBecauseTokenValidationFailed = "AccountService_LoginAccount_TokenValidation";
        public const string LoginAccountFailedBecauseGetUserDetailsFailed = "AccountService_LoginAccount_GetUserDetails";
        public const string LogoutAccountsWithExpiredSessionsFailed = "AccountService_LogoutAccountsWithExpiredSessions";
        public const string LogoutAccountRequestFailed = "AccountService_LogoutAccount_Request";
        public const string LogoutAccountDatabaseWriteFailed = "AccountService_LogoutAccount_DBException";
        /// <summary>
        /// Session refresh failures are split by where they arose: a database read or write, the
        /// request itself, a thrown exception, or token validation.
        /// </summary>
        public const string RefreshSessionFailedWithException = "SessionService_RefreshSessionAsync_Exception";
        public const string LoginSuggestionDatabaseWriteFailed = "SessionEvaluation_LoginSuggestion_DBException";
        public const string LoginSuggestionFailedWithException = "SessionEvaluation_LoginSuggestion_Exception";
        public const string EvaluateSessionFailedWithException = "SessionEvaluation_EvaluateSession_Exception";
        public const string SessionEvaluationHandlerFailedWithException = "SessionEvaluation_DoWorkAsync_Exception";
        public const string RefreshSessionDatabaseReadFailed = "SessionHandler_RefreshSession_DBReadException";
        public const string RefreshSessionDatabaseWriteFailed = "SessionHandler_RefreshSession_DBWriteException";
        public const string RefreshSessionRequestFailed = "SessionHandler_RefreshSession_Request";
        public const string RefreshSessionRequestFailedWithException = "SessionHandler_RefreshSession_RequestException";
        public const string RefreshSessionTokenValidationFailed = "SessionHandler_RefreshSession_TokenValidation";
        public const string SessionTerminatedByServer = "SessionHandler_SessionTerminatedByServer";
        public const string SessionExpired = "SessionHandler_SessionExpired";
        public const string LogoutDueToSessionTermination = "AccountService_LogoutDueToSessionTermination";
        /// <summary>
        /// Creating a cloud operation has four codes, so a quota limit, a rate limit, a plain
        /// request failure and a thrown exception are each reported differently.
        /// </summary>
        public const string CreateOperationRequestFailed = "CloudOperationsService_CreateOperation_Request";
        public const string CreateOperationRequestFailedQuotaExceeded = "CloudOperationsService_CreateOperation_RequestQuotaExceeded";
        public const string CreateOperationRequestFailedRateLimited = "CloudOperationsService_CreateOperation_RequestRateLimited";
        public const string CreateOperationRequestFailedWithException = "CloudOperationsService_CreateOperation_RequestException";
        public const string GetOperationStatusRequestFailed = "CloudOperationsService_GetOperationStatus_Request";
        public const string GetOperationStatusRequestFailedWithException = "CloudOperationsService_GetOperationStatus_RequestException";
        public const string GetTotalCreditsRequestFailed = "CloudOperationsService_GetTotalCredits_Request";
        public const string GetTotalCreditsRequestFailedWithException = "CloudOperationsService_GetTotalCredits_RequestException";
        public const string UpdateAppInfoFailedWithException = "AppInfoService_UpdateAppInfo";
        public const string UpdateAppInfoFailedBecauseRequestFailed = "AppInfoService_SendAppInfo";
        /// <summary>
        /// Codes prefixed LW cover deserializing a web-portal message, injecting script when the
        /// DOM content has loaded, and loading WebView2.
        /// </summary>
        public const string DeserializeWebPortalMessageFailed = "LWWPMsgDeserialize";
        public const string InjectScriptInDOMContentLoadedFailed = "LWScriptInject_DOMContentLoaded";
        public const string WebView2LoadFailed = "LWWebViewLoad";
        /// <summary>
        /// The license codes cover scheduling, the evaluation handler, and the per-account and
        /// per-key evaluation steps, each for a failure that ended in an exception.
        /// </summary>
        public const string ScheduleLicenseEvaluationFailedWithException = "LicenseService_ScheduleLicenseEvaluation_Exception";
        public const string LicenseEvaluationHandlerFailedWithException = "LicenseEvaluation_DoWorkAsync_Exception";
        public const string EvaluateAccountLicensesFailedWithException = "LicenseEvaluation_EvaluateAccountLicensesAsync_Exception";
        public const string EvaluateLicenseKeyFailedWithException = "LicenseEvaluation_EvaluateLicenseKeyAsync_Exception";
    }
}
