/*
 * Builds a WebPortalClient for tests from a WebPortalConfig aimed at a StandInServer, and opens
 * its SQLite store through the default migrator. Start creates a temp folder when none is given
 * and records that it owns it. Dispose then deletes that folder after disposing the client. A
 * folder the caller supplies is left in place, so its store file outlives the TestClient.
 * LogInAsync feeds login message JSON into the client as a successful login result.
 */
using PortalServer;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Messages;
using Welnodor.WebPortalClient.ClientDataStore;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient.Tests;

/// <summary>
/// The host's part for the tests: a configuration pointing at the stand-in servers, and a
/// WebPortalClient joined the way WebPortalService.CreateWebPortalServiceAsync joins it.
/// </summary>
internal sealed class TestClient : IDisposable
{
    private readonly string _folder;
    /// <summary>
    /// True only when Start created the folder itself; Dispose deletes the folder only in that
    /// case.
    /// </summary>
    private readonly bool _ownsFolder;

    private TestClient(StandInServer server, WebPortalConfig config, WebPortalClient client, string folder, bool ownsFolder)
    {
        Server = server;
        Config = config;
        Client = client;
        _folder = folder;
        _ownsFolder = ownsFolder;
    }

    public StandInServer Server { get; }

    public WebPortalConfig Config { get; }

    public WebPortalClient Client { get; }

    public string StorePath => Config.DataStorePath;

    /// <summary>
    /// sessionCertificate, when given, replaces the server's certificate as the single session
    /// certificate for Local.
    /// </summary>
    public static WebPortalConfig CreateConfig(StandInServer server, string folder, string sessionCertificate = null)
    {
        // Only WebPortalEnvironment.Local is filled in each map, matching the environment set
        // below. Both KeyProviders are built from these keys, and the licence provider is built
        // with allowEmptyCertificateStore.
        var keys = new WebPortalKeyConfiguration(
            new Dictionary<WebPortalEnvironment, string[]> { [WebPortalEnvironment.Local] = new[] { sessionCertificate ?? server.SessionCertificateBase64 } },
            new Dictionary<WebPortalEnvironment, AppInfoMessageKey> { [WebPortalEnvironment.Local] = TestKeys.NewAppInfoMessageKey() });
        // MaxRetries of 1 and ten-second request timeouts limit how long a failing request can
        // hold up a test. Settings files, the WebView2 data folder and the store all sit in the
        // one test folder.
        var config = new WebPortalConfig
        {
            WebPortalEnvironment = WebPortalEnvironment.Local,
            ApplicationTitle = "Test Application",
            ApplicationName = "TestApplication",
            ApplicationProductName = "TestProduct",
            ApplicationVersion = new Version(1, 2, 3, 4),
            EngineBuild = 3,
            ApplicationCID = 7,
            VendorProductName = "TestVendorProduct",
            VendorProductVersion = "1.0",
            ClientId = "test-client",
            ClientVersion = "1.0.0",
            WebPortalBaseUri = server.LoginUri,
            DataStorePath = Path.Combine(folder, "webportalclient.db"),
            ApplicationSettingsProviderName = "ApplicationSettings",
            ApplicationUserSettingsFilePath = Path.Combine(folder, "user.config"),
            ApplicationUserSettingsDirectory = folder,
            AccountSettings = new AccountSettingsConfiguration(),
            SessionTimerInitialDueTime = 3600,
            SessionTimerDefaultDueTime = 3600,
            SessionTimerDueTimeAfterAccountLoginStateChanged = 3600,
            CommandQueueDisposalTimeout = 5,
            AccessSynchronizerLegacyWaitHandleTimeout = 5,
            SuggestLoginAfterNumberOfDays = 7,
            LoginQueryParameters = new Dictionary<string, string> { ["applicationCID"] = "7", ["applicationType"] = "TestProduct", ["applicationVersion"] = "1.2.3.4" },
            BrowserConfig = new BrowserConfig { UserDataFolder = Path.Combine(folder, "WV2.Data") },
            WebPortalApiClientConfig = new WebPortalApiClientConfig
            {
                ApiDiscoveryEndpoint = server.DiscoveryUri,
                RequestTimeout = TimeSpan.FromSeconds(10),
                InitialOAuthRequestTimeout = TimeSpan.FromSeconds(10),
                MaxRetries = 1
            },
            LicenseServerApiClientConfig = new LicenseServerApiClientConfig
            {
                RequestTimeout = TimeSpan.FromSeconds(10),
                MaxRetries = 1,
                Endpoints = new LicenseServerApiEndpoints(server.LicenseServerBaseUrl)
            },
            SessionKeyProvider = new KeyProvider(keys.SessionCertificates, keys.AppInfoMessageKeys, WebPortalEnvironment.Local),
            LicenseKeyProvider = new KeyProvider(keys.LicenseCertificates, keys.AppInfoMessageKeys, WebPortalEnvironment.Local, allowEmptyCertificateStore: true),
            IsSoftwareLicenseModuleEnabled = true,
            // The host's validation accepts no licence token: the tests hold no licence certificate.
            LicenseTokenValidationHandler = _ => (int)LicenseTokenValidationResult.CertificateNotFound,
            LicenseServerEnvironment = SoftwareLicenseServerEnvironment.Local,
            LicenseEvaluationDueTime = 3600,
            LicenseEvaluationInterval = 3600
        };
        // Validate runs before the config is returned, so a bad setting surfaces here and not
        // later inside the client.
        config.Validate();
        return config;
    }

    public static TestClient Start(StandInServer server, string folder = null, string sessionCertificate = null)
    {
        // Only a folder Start creates itself is deleted on Dispose; a caller's folder, and the
        // store in it, survive.
        var ownsFolder = folder == null;
        // CreateTempSubdirectory makes a new uniquely named folder, so separate tests never share
        // a store file.
        folder ??= Directory.CreateTempSubdirectory("wpc-test").FullName;
        var config = CreateConfig(server, folder, sessionCertificate);
        return new TestClient(server, config, Open(config), folder, ownsFolder);
    }

    /// <summary>As CreateWebPortalServiceAsync: migrator, connection, repositories, client.</summary>
    public static WebPortalClient Open(WebPortalConfig config) =>
        new(config, Logger.Ignore, new WebPortalAppInfo { MachineGuidL = "machine-l", MachineGuidN = "machine-n", MachineGuidHW = "machine-hw", MachineGuid = "machine" }, OpenStore(config));

    /// <summary>The store of the configuration, opened as CreateWebPortalServiceAsync opens it.</summary>
    public static SQLiteRepositoryProvider OpenStore(WebPortalConfig config)
    {
        var migrator = DatabaseMigratorFactory.CreateDefaultMigrator(new DatabaseMigratorConfiguration(), Logger.Ignore);
        // The async open is blocked on with GetAwaiter().GetResult() because OpenStore is
        // synchronous; a failure is rethrown as its own exception, not wrapped in
        // AggregateException.
        var connection = SQLiteDatabase.CreateAndOpenConnectionAsync(config.DataStorePath, Logger.Ignore, migrator, config.ResetDatabase).GetAwaiter().GetResult();
        // The repository provider gets the same session KeyProvider and licence token handler as
        // the client's configuration.
        return new SQLiteRepositoryProvider(connection, Logger.Ignore, config.SessionKeyProvider, config.LicenseTokenValidationHandler);
    }

    /// <summary>Parses the login page's message as LoginWindow does and hands it on as LoginViewModel.SetLoginResult does.</summary>
    public static Task<Account> LogInAsync(WebPortalClient client, string json)
    {
        // Asserting the detected type first makes wrong JSON fail as a message-type mismatch
        // instead of during deserialization.
        Assert.Equal(JsonParser.MessageType.Login, JsonParser.DetectMessageTypeFromJsonString(json));
        // The parsed message is wrapped as a successful LoginResult; the returned task yields the
        // Account the client records.
        return client.SetLoginResultAsync(new LoginResult(LoginStatus.Success, JsonParser.Deserialize<LoginMessage>(json)));
    }

    public void Dispose()
    {
        // The client is disposed first, while the folder holding its store file still exists.
        Client.Dispose();
        if (_ownsFolder)
        {
            // An IOException, such as a file still in use, is swallowed so cleanup cannot fail a
            // test; other exceptions still propagate.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
