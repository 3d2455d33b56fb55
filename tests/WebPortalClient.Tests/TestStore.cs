/*
 * Opens a SQLite store in a unique temp folder, using the default migrator and a KeyProvider that
 * trusts the shared TestKeys certificate. ListLogger collects the log messages, and Dispose
 * deletes the whole folder.
 */
using Welnodor.WebPortalClient.ClientDataStore;

namespace Welnodor.WebPortalClient.Tests;

/// <summary>A store file in its own temp folder, opened the way WebPortalService.CreateWebPortalServiceAsync opens it.</summary>
internal sealed class TestStore : IDisposable
{
    /// <summary>
    /// The GUID gives every TestStore instance its own folder, so stores never collide.
    /// </summary>
    private readonly string _folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wpc-store-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The path is computed from the fixed folder, so repeated OpenAsync calls on one instance
    /// reopen the same file.
    /// </summary>
    public string Path => System.IO.Path.Combine(_folder, "store", "webportal.db");

    /// <summary>
    /// One static key pair serves every TestStore, so all stores trust the same certificate.
    /// </summary>
    public static TestKeys Keys { get; } = new();

    public async Task<SQLiteRepositoryProvider> OpenAsync(ListLogger logger = null, bool resetDatabase = false, CancellationToken cancellationToken = default)
    {
        // Without a logger, a new ListLogger is used whose messages the caller never sees.
        logger ??= new ListLogger();
        IDatabaseMigrator migrator = DatabaseMigratorFactory.CreateDefaultMigrator(new DatabaseMigratorConfiguration(), logger);
        var connection = await SQLiteDatabase.CreateAndOpenConnectionAsync(Path, logger, migrator, resetDatabase, cancellationToken);
        // The licence token handler always answers CertificateNotFound, so no licence token is
        // accepted.
        return new SQLiteRepositoryProvider(connection, logger, TestKeys.KeyProviderFor(Keys.CertificateBase64), _ => (int)Models.LicenseTokenValidationResult.CertificateNotFound);
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

/// <summary>Keeps every message it is given.</summary>
internal sealed class ListLogger : ILogger
{
    public List<string> Messages { get; } = new();

    public bool IsPriorityEnabled(Priority priority) => true;

    public void Write(Priority priority, string message)
    {
        // The lock lets several threads add messages at once without corrupting the list.
        lock (Messages) Messages.Add(message);
    }
}
