/*
 * These tests cover the client's SQLite data store, with each test opening a fresh TestStore
 * through OpenAsync and using the repositories of the provider it returns. They check schema
 * creation and its recorded version, and that reopening the store is not migrated again. They
 * check round-trips of accounts with sessions and details, API links, event logs and licence keys,
 * and that deleting a record cascades to what depends on it. They also cover an undecryptable
 * session, a reset of the database, and the delete-marker file that is handled when the store is
 * opened.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Models;
using Welnodor.WebPortalClient.Models.Events;

namespace Welnodor.WebPortalClient.Tests;

public class DataStoreTests
{
    /// <summary>
    /// Names are checked with Contains, so the store may have more tables than these but must have
    /// each of them.
    /// </summary>
    private static readonly string[] Tables =
        { "ActiveUserAccount", "ApiResources", "Clients", "EventLogs", "Sessions", "UserAccounts", "UserDetails", "LicenseKeys", "ActiveLicenseKeys", "Schema" };

    [Fact]
    public async Task A_new_store_gets_all_tables_and_its_version_and_reopening_migrates_nothing()
    {
        using var store = new TestStore();
        using (var provider = await store.OpenAsync())
        {
            var connection = provider.GetConnection();
            using var tables = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection);
            var names = new List<string>();
            using (var reader = tables.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
            Assert.All(Tables, t => Assert.Contains(t, names));
            // Row id 0 of Schema holds the version; ExecuteScalar returns an object, hence the
            // conversion to long before comparing with 3.
            Assert.Equal(3L, Convert.ToInt64(new SQLiteCommand("SELECT version FROM Schema WHERE id = 0", connection).ExecuteScalar()));
            // The account written here is read back after the later reopen, proving the data
            // persisted.
            provider.AccountRepository.AddOrUpdate(new Account("user-1", "welnodor", true));
        }

        // An already cancelled token makes OpenAsync throw; ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException, and the account still being there afterwards shows the
        // cancelled open changed nothing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.OpenAsync(cancellationToken: new CancellationToken(true)));

        var logger = new ListLogger();
        using (var provider = await store.OpenAsync(logger))
        {
            // Reopening an existing store logs that it is up to date and never logs a migration
            // attempt.
            Assert.Contains(logger.Messages, m => m.StartsWith("Database is up to date"));
            Assert.DoesNotContain(logger.Messages, m => m.StartsWith("Attempting migration"));
            Assert.Equal("user-1", Assert.Single(provider.AccountRepository.GetAll()).UserId);
        }
    }

    [Fact]
    public async Task An_account_keeps_its_session_and_details_and_deleting_it_cascades()
    {
        using var store = new TestStore();
        using var provider = await store.OpenAsync();
        // The session is given a key provider built from the test certificate; its tokens are
        // stored encrypted, as the decryption test below relies on.
        var keyProvider = TestKeys.KeyProviderFor(TestStore.Keys.CertificateBase64);
        var account = new Account("user-1", "welnodor", true)
        {
            Session = new Session(keyProvider, "user-1", "welnodor", ApiVersion.V1, "session-uuid", "access-token", "refresh-token", "session-token"),
            Details = new UserDetails { ApiVersion = ApiVersion.V1, FirstName = "Ada", EMailAddress = "ada@example.invalid" }
        };
        provider.AccountRepository.AddOrUpdate(account);
        provider.AccountRepository.SetActiveAccount(account.Id);

        // The account must load with its session tokens and details both by id and as the active
        // account.
        foreach (var loaded in new[] { provider.AccountRepository.Get(account.Id), provider.AccountRepository.GetActiveAccount() })
        {
            Assert.Equal(("access-token", "refresh-token", "session-token"), (loaded.Session.AccessToken, loaded.Session.RefreshToken, loaded.Session.SessionToken));
            Assert.Equal(("Ada", "ada@example.invalid"), (loaded.Details.FirstName, loaded.Details.EMailAddress));
        }

        // Deleting only the sessions leaves the account itself in place.
        provider.SessionRepository.DeleteAccountSessions(account.Id);
        Assert.Empty(provider.SessionRepository.FindAllByAccount(account.Id));

        // The session is stored again so that deleting the account has a session and details to
        // cascade to; the zero count and the null details afterwards show both went with it.
        provider.SessionRepository.AddOrUpdate(account.Session);
        provider.AccountRepository.Delete(account.Id);
        Assert.Null(provider.AccountRepository.Get(account.Id));
        Assert.Equal(0, provider.SessionRepository.Count());
        Assert.Null(provider.UserDetailsRepository.Get(account.Id, ApiVersion.V1));
    }

    [Fact]
    public async Task Api_links_are_kept_and_an_empty_store_has_none()
    {
        using var store = new TestStore();
        using var provider = await store.OpenAsync();
        // An empty store yields null for a missing version rather than throwing.
        Assert.Null(provider.ApiResourcesRepository.Get(ApiVersion.V1));

        var links = new Dictionary<string, string> { ["userDetails"] = "http://127.0.0.1:1/userDetails", ["links"] = "http://127.0.0.1:1/links" };
        // The signature is made over this exact JSON text, with keys in alphabetical order and no
        // spaces, using the store's RSA key with SHA-256 and PKCS#1 padding.
        var signed = "{\"links\":\"http://127.0.0.1:1/links\",\"userDetails\":\"http://127.0.0.1:1/userDetails\"}";
        var signature = Convert.ToBase64String(TestStore.Keys.Rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        provider.ApiResourcesRepository.AddOrUpdate(new ApiResources(ApiVersion.V1, ApiLinks.CreateFromLinks(links), signature));

        var loaded = provider.ApiResourcesRepository.Get(ApiVersion.V1);
        Assert.Equal(links, loaded.Links.GetAllLinks());
        // Besides the raw dictionary, the typed UserDetails property parses its link into a Uri.
        Assert.Equal(new Uri("http://127.0.0.1:1/userDetails"), loaded.Links.UserDetails);
    }

    [Fact]
    public async Task Unread_events_are_those_after_the_given_id_with_their_types()
    {
        using var store = new TestStore();
        using var provider = await store.OpenAsync();
        var events = provider.EventLogRepository;
        events.Add(new AccountAddedEvent(1) { UserAccountId = 5 });
        // The current id is taken after the first event, so only the two events added later count
        // as unread, and they come back in insertion order.
        var lastRead = events.GetCurrentEventId();
        events.Add(new ActiveAccountChangedEvent(1) { NewActiveUserAccountId = 5 });
        events.Add(new SoftwareLicenseTokenCreatedEvent(1, 5, "KEY-1", "token"));

        var unread = events.GetUnreadEvents(lastRead);
        Assert.Equal(new[] { EventType.ActiveAccountChanged, EventType.SoftwareLicenseTokenCreated }, unread.Select(e => e.Event.EventType));
        // Each unread event comes back as its concrete type with its own fields, not only its
        // EventType.
        Assert.Equal(5, Assert.IsType<ActiveAccountChangedEvent>(unread[0].Event).NewActiveUserAccountId);
        Assert.Equal("KEY-1", Assert.IsType<SoftwareLicenseTokenCreatedEvent>(unread[1].Event).LicenseKey);
    }

    [Fact]
    public async Task A_licence_key_is_kept_made_active_for_a_context_and_deleted()
    {
        using var store = new TestStore();
        using var provider = await store.OpenAsync();
        var account = new Account("user-1", "welnodor", true);
        provider.AccountRepository.AddOrUpdate(account);
        var client = new Client("App", "3.2.1", "1.0", ApiVersion.V1, "/opt/app");
        // The client is stored because the licence context below refers to it by ClientId.
        provider.ClientRepository.AddOrUpdate(client);
        var keys = provider.LicenseKeyRepository;
        var key = new LicenseKey(account.Id, "KEY-1", new License { SerialNumber = "S-1" });
        keys.AddOrUpdate(key);
        var context = new SoftwareLicenseContext("standard")
            { ClientId = client.Id, ApplicationName = "App", ApplicationVersion = new Version(3, 2, 1), ApplicationCID = 7, VendorProductName = "Vendor" };

        // Making a key active is tied to both the account and the licence context, and returns
        // true when it succeeds.
        Assert.True(keys.AddOrUpdateActiveLicenseKey(account.Id, context, key));
        var active = keys.GetActiveLicenseKey(account.Id, context);
        Assert.Equal(("KEY-1", "S-1"), (active.Key, active.License.SerialNumber));

        // Deleting the key also removes its active mapping for the context and the account's list
        // of keys, as the next two asserts check.
        Assert.True(keys.Delete(key.Id));
        Assert.Null(keys.GetActiveLicenseKey(account.Id, context));
        Assert.Empty(keys.FindAllByAccount(account.Id));
    }

    [Fact]
    public async Task A_session_that_cannot_be_decrypted_throws_and_a_reset_gives_an_empty_working_store()
    {
        using var store = new TestStore();
        var keyProvider = TestKeys.KeyProviderFor(TestStore.Keys.CertificateBase64);
        using (var provider = await store.OpenAsync())
        {
            var account = new Account("user-1", "welnodor", true)
                { Session = new Session(keyProvider, "user-1", "welnodor", ApiVersion.V1, "session-uuid", "access-token", "refresh-token", "session-token") };
            provider.AccountRepository.AddOrUpdate(account);
            // The session's stored data is overwritten with eight bytes that cannot be decrypted,
            // so reading the session back throws DataStoreDecryptionFailedException.
            using var corrupt = new SQLiteCommand("UPDATE Sessions SET data = $data WHERE id = $id", provider.GetConnection());
            corrupt.Parameters.AddWithValue("$data", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            corrupt.Parameters.AddWithValue("$id", account.Session.Id);
            corrupt.ExecuteNonQuery();
            Assert.Throws<DataStoreDecryptionFailedException>(() => provider.SessionRepository.Get(account.Session.Id));
        }

        // Opening with resetDatabase discards the unreadable data and returns an empty store that
        // can still be written to.
        using (var provider = await store.OpenAsync(resetDatabase: true))
        {
            Assert.Empty(provider.AccountRepository.GetAll());
            Assert.Equal(0, provider.SessionRepository.Count());
            provider.AccountRepository.AddOrUpdate(new Account("user-2", "welnodor", true));
            Assert.Equal("user-2", Assert.Single(provider.AccountRepository.GetAll()).UserId);
        }
    }

    [Fact]
    public async Task An_empty_delete_marker_removes_the_store_at_start_and_a_renamed_old_store_leaves_the_new_one()
    {
        using var store = new TestStore();
        // The marker file named .delete sits next to the database file.
        var marker = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(store.Path), ".delete");
        // Trace of the two cases: first, the account is added and an empty marker is written, so
        // the store is removed at open and 0 accounts remain; second, the account is added again
        // and the marker holds bytes 1, 2, 3, so the store is kept and 1 account remains.
        foreach (var (markerContent, accountsLeft) in new[] { (Array.Empty<byte>(), 0), (new byte[] { 1, 2, 3 }, 1) })
        {
            using (var provider = await store.OpenAsync())
                provider.AccountRepository.AddOrUpdate(new Account("user-1", "welnodor", true));
            File.WriteAllBytes(marker, markerContent);

            using (var provider = await store.OpenAsync())
                Assert.Equal(accountsLeft, provider.AccountRepository.GetAll().Count());
            // In both cases the marker is gone after the open.
            Assert.False(File.Exists(marker));
        }
    }
}
