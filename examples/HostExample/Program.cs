// The host's part, for Windows: a WPF program that configures the library against the stand-in
// servers (stubs/PortalServer), initializes it, logs the user in, asks for a software licence and
// the cloud status, prints each result and disposes the service.
// Usage: HostExample <portal base URI, e.g. http://127.0.0.1:5000/> <session certificate, base64>
using System.Windows;
using DentalConfig.Crypto;
using Welnodor.WebPortalClient;
using Welnodor.WebPortalClient.Api.LicenseServer;
using Welnodor.WebPortalClient.KeyProviders;
using Welnodor.WebPortalClient.Models;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var portal = new Uri(args[0]);
        var certificate = args[1];
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        application.Startup += async (_, _) =>
        {
            try
            {
                await RunAsync(portal, certificate);
            }
            finally
            {
                application.Shutdown();
            }
        };
        application.Run();
    }

    private static async Task RunAsync(Uri portal, string certificate)
    {
        // The stand-in does not read the app info, so a fresh key pair stands for the portal's key.
        var appInfoKey = new AppInfoMessageKey(ECKey.Generate(), ECKey.Generate().PublicKey);
        var keys = new WebPortalKeyConfiguration(
            new Dictionary<WebPortalEnvironment, string[]> { [WebPortalEnvironment.Local] = new[] { certificate } },
            new Dictionary<WebPortalEnvironment, AppInfoMessageKey> { [WebPortalEnvironment.Local] = appInfoKey });
        var config = WebPortalService.CreateDefaultConfiguration(WebPortalEnvironment.Local, keys);
        config.ApplicationTitle = "Host Example";
        config.ApplicationName = "HostExample";
        config.ApplicationProductName = "HostExample";
        config.VendorProductName = "HostExample";
        config.VendorProductVersion = "1.0";
        config.WebPortalBaseUri = new Uri(portal, "login");
        config.WebPortalApiClientConfig.ApiDiscoveryEndpoint = new Uri(portal, "links");
        config.LicenseServerApiClientConfig.Endpoints = new LicenseServerApiEndpoints(new Uri(portal, "licensing").ToString());
        config.LoginQueryParameters = new Dictionary<string, string> { ["applicationCID"] = "0", ["applicationType"] = "HostExample", ["applicationVersion"] = "1.0" };
        // The example holds no licence certificate, so it accepts no licence token.
        config.LicenseTokenValidationHandler = _ => (int)LicenseTokenValidationResult.CertificateNotFound;

        var appInfo = new WebPortalAppInfo { MachineGuid = Environment.MachineName, MachineGuidL = Environment.MachineName };
        using var service = await WebPortalService.InitializeAsync(config, appInfo);
        Console.WriteLine($"Initialized: {service != null}");
        if (service == null)
        {
            return;
        }

        Console.WriteLine($"Logged in: {await service.LoginUserAsync()}");
        var licence = await service.GetSoftwareLicenseAsync(new SoftwareLicenseContext("Standard"), CancellationToken.None);
        Console.WriteLine($"Licence: success={licence.IsSuccess()}, key={licence.LicenseKey}, login required={licence.UserLoginRequired}, error={licence.Exception?.Message}");
        var status = await service.CloudOperations.GetStatusAsync();
        Console.WriteLine($"Cloud: success={status.IsSuccess()}, enabled={status.CloudEnabled}, operations={string.Join(", ", status.Operations?.Select(o => o.OperationId) ?? [])}");
    }
}
