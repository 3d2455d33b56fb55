using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Welnodor.WebPortalClient.Internal
{
    /// <summary>
    /// In order to enable http response decompression ensure to correctly instantiate instances of HttpClient.
    /// Therefore by creating a shared instance for all calls, ensuring static is global within the process, 
    /// we can enable the http response decompression and share instances of the <see cref="HttpClient"/> type.
    /// https://stackoverflow.com/a/16740904
    /// </summary>
    internal static class HttpClientProvider
    {
        /// <summary>
        /// Created lazily and shared for the lifetime of the process; it is never disposed.
        /// </summary>
        private static HttpClient _clientInstance = null;
        private static readonly object padlock = new object();

        static HttpClientProvider()
        {
        }

        internal static HttpClient Client
        {
            get
            {
                // The fast path skips the lock once the instance exists; the second check inside
                // the lock stops two threads from each creating a client.
                if (_clientInstance != null)
                {
                    return _clientInstance;
                }

                lock (padlock)
                {
                    if (_clientInstance == null)
                    {
                        var client = new HttpClient(new HttpClientHandler()
                                             {
                                                 AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                                             });

                        // NOTE: Don't come in the way of internal timeout mechanisms,
                        //       Use this only as last line of defense
                        client.Timeout = Timeout.InfiniteTimeSpan;
                        // The handler decompresses gzip and deflate responses, and these headers
                        // ask the server to send them in that form.
                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                        Volatile.Write(ref _clientInstance, client);
                    }

                    return _clientInstance;
                }
            }
        }
    }
}
