// Stand-in for the web portal (a plain sign-in service) and the licence server.
// For tests and local runs only: command-line entry point around StandInServer.
//
//   dotnet run --project stubs/PortalServer -- --port 5000 --user alice:secret [--user bob:pw ...]

using System.Globalization;
using System.Runtime.InteropServices;

namespace PortalServer;

internal static class Program
{
    public static int Main(string[] args)
    {
        var port = 0;
        var users = new List<(string user, string password)>();
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port <= 65535:
                    i++;
                    break;
                case "--user" when value != null && value.IndexOf(':') > 0:
                    var colon = value.IndexOf(':');
                    users.Add((value[..colon], value[(colon + 1)..]));
                    i++;
                    break;
                default:
                    Console.Error.WriteLine($"unexpected argument '{args[i]}'");
                    Console.Error.WriteLine("usage: PortalServer [--port N (0 = any free port)] [--user name:password]...");
                    return 2;
            }
        }

        using var server = StandInServer.Start(port, users);
        using var stop = new ManualResetEventSlim();
        // Ctrl+C (SIGINT) and SIGTERM both end the wait, so the listener is closed on the way out.
        var registrations = new List<IDisposable>();
        foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
        {
            try { registrations.Add(PosixSignalRegistration.Create(signal, context => { context.Cancel = true; stop.Set(); })); }
            catch (PlatformNotSupportedException) { }
        }

        Console.WriteLine("Stand-in web portal and licence server (tests and local runs only)");
        Console.WriteLine($"port:                 {server.Port}");
        Console.WriteLine($"base URI:             {server.BaseUri}");
        Console.WriteLine($"login URI:            {server.LoginUri}");
        Console.WriteLine($"discovery URI:        {server.DiscoveryUri}");
        Console.WriteLine($"licence base URL:     {server.LicenseServerBaseUrl}");
        Console.WriteLine($"users:                {string.Join(", ", users.Select(u => u.user))}");
        Console.WriteLine("session certificate (base64 DER):");
        Console.WriteLine(server.SessionCertificateBase64);
        Console.WriteLine("Press Ctrl+C to stop.");
        Console.Out.Flush();

        stop.Wait();
        registrations.ForEach(r => r.Dispose());
        return 0;
    }
}
