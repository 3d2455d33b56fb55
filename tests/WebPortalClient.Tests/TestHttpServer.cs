/*
 * Runs an HttpListener on a free loopback port and answers each request with the status, body and
 * headers that the supplied function computes from the request and its body bytes. A background
 * loop serves requests one at a time until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace Welnodor.WebPortalClient.Tests;

/// <summary>A local HTTP server on 127.0.0.1 whose answers the test computes from each request.</summary>
internal sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestHttpServer(Func<HttpListenerRequest, byte[], (int Status, string Body, Dictionary<string, string> Headers)> answer)
    {
        // Binding a TcpListener to port 0 lets the operating system pick a free port. It is
        // stopped right away so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // After Dispose closes the listener, GetContextAsync throws and the discarded loop
                // task ends with that exception.
                var context = await _listener.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // The whole body is read into memory first, so the answer function receives it as
                // a complete byte array.
                var (status, text, headers) = answer(context.Request, body.ToArray());
                context.Response.StatusCode = status;
                // A null headers dictionary from the answer means no extra headers are added.
                foreach (var header in headers ?? new Dictionary<string, string>())
                {
                    context.Response.Headers[header.Key] = header.Value;
                }
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                // Content-Type is always application/json, whatever the answer contains.
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    public Uri Uri(string path) => new($"http://127.0.0.1:{Port}/{path}");

    public void Dispose() => _listener.Close();
}
