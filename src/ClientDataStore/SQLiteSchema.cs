/*
 * Names of the tables and columns of the local SQLite store, with one nested class per table, so
 * that commands spell each name the same way. Each column shared with another table keeps one
 * spelling: userAccounts_id and clients_id appear in several tables, and lastModified appears in
 * all but EventLogs. All members are const, so C# copies their values into the code that uses them
 * at compile time, and changing a value changes every command that uses it.
 */
namespace Welnodor.WebPortalClient.ClientDataStore
{
    /// <summary>
    /// Table and column names of the local store. The values match the literal SQL and the
    /// $-parameter names used beside them in the commands.
    /// </summary>
    internal static class SQLiteSchema
    {
        /// <summary>
        /// Besides column names, this class holds SingletonId. That is a value for the id column,
        /// not a column name.
        /// </summary>
        internal static class ActiveUserAccount
        {
            public const string TableName = "ActiveUserAccount";
            public const string Id = "id";
            public const string UserAccountId = "userAccounts_id";
            public const string LastModified = "lastModified";
            public const int SingletonId = 0;
        }

        /// <summary>
        /// Unlike most classes here, this one declares no Id column. It has apiVersion,
        /// lastModified, signature and links.
        /// </summary>
        internal static class ApiResources
        {
            public const string TableName = "ApiResources";
            public const string ApiVersion = "apiVersion";
            public const string LastModified = "lastModified";
            public const string Signature = "signature";
            public const string Links = "links";
        }

        /// <summary>
        /// Each row records application name and version, API version, client version and install
        /// path, along with lastUsed and lastModified times.
        /// </summary>
        internal static class Clients
        {
            public const string TableName = "Clients";
            public const string Id = "id";
            public const string InstallPath = "installPath";
            public const string ApplicationName = "applicationName";
            public const string ApplicationVersion = "applicationVersion";
            public const string ApiVersion = "apiVersion";
            public const string ClientVersion = "clientVersion";
            public const string LastUsed = "lastUsed";
            public const string LastModified = "lastModified";
        }

        /// <summary>
        /// The C# name EventType differs from its column name, eventTypeId. SQL and parameters use
        /// the value, not the member name.
        /// </summary>
        internal static class EventLogs
        {
            public const string TableName = "EventLogs";
            public const string Id = "id";
            public const string ClientId = "clients_id";
            public const string EventType = "eventTypeId";
            public const string Timestamp = "timestamp";
            public const string Data = "data";
        }

        /// <summary>
        /// Sessions and UserDetails share the same columns (id, userAccounts_id, apiVersion,
        /// lastModified, data); only Sessions adds type.
        /// </summary>
        internal static class Sessions
        {
            public const string TableName = "Sessions";
            public const string Id = "id";
            public const string UserAccountId = "userAccounts_id";
            public const string ApiVersion = "apiVersion";
            public const string LastModified = "lastModified";
            public const string Type = "type";
            public const string Data = "data";
        }

        /// <summary>
        /// This table holds the user id and identity provider per row, plus the login, login-error
        /// and logout times.
        /// </summary>
        internal static class UserAccounts
        {
            public const string TableName = "UserAccounts";
            public const string Id = "id";
            public const string UserId = "userId";
            public const string IdentityProvider = "identityProvider";
            public const string HasRealIdentity = "hasRealIdentity";
            public const string LastLogin = "lastLogin";
            public const string LastLoginError = "lastLoginError";
            public const string LastLogout = "lastLogout";
            public const string LastModified = "lastModified";
        }

        internal static class UserDetails
        {
            public const string TableName = "UserDetails";
            public const string Id = "id";
            public const string UserAccountId = "userAccounts_id";
            public const string ApiVersion = "apiVersion";
            public const string LastModified = "lastModified";
            public const string Data = "data";
        }

        /// <summary>
        /// Key and data sit beside userAccounts_id, so each row carries the id of one user account.
        /// </summary>
        internal static class LicenseKeys
        {
            public const string TableName = "LicenseKeys";
            public const string Id = "id";
            public const string UserAccountId = "userAccounts_id";
            public const string Key = "key";
            public const string LastModified = "lastModified";
            public const string Data = "data";
        }

        /// <summary>
        /// Three _id columns (userAccounts_id, clients_id, licenseKeys_id) share a row with the
        /// application's name, major and minor version and CID, the vendor product name and the
        /// product mode and its data.
        /// </summary>
        internal static class ActiveLicenseKeys
        {
            public const string TableName = "ActiveLicenseKeys";
            public const string Id = "id";
            public const string UserAccountId = "userAccounts_id";
            public const string ClientId = "clients_id";
            public const string LicenseKeyId = "licenseKeys_id";
            public const string ApplicationName = "applicationName";
            public const string ApplicationMajorVersion = "applicationMajorVersion";
            public const string ApplicationMinorVersion = "applicationMinorVersion";
            public const string ApplicationCID = "applicationCID";
            public const string VendorProductName = "vendorProductName";
            public const string ProductMode = "productMode";
            public const string ProductModeData = "productModeData";
            public const string LastModified = "lastModified";
        }

        /// <summary>
        /// Unlike the other classes, this one has no TableName. It pairs each column name with its
        /// SQLite type (INTEGER or BLOB). IdValue is 0, the same as ActiveUserAccount.SingletonId.
        /// </summary>
        internal static class Schema
        {
            public const string Id = "id";
            public const string IdType = "INTEGER";
            public const int IdValue = 0;
            public const string Version = "version";
            public const string VersionType = "INTEGER";
            public const string Meta = "meta";
            public const string MetaType = "BLOB";
        }
    }
}
