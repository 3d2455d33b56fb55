/*
 * Lazily creates one HttpClient shared by all callers, using double-checked locking. The client
 * decompresses gzip and deflate responses, advertises both encodings on every request and has no
 * timeout of its own.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;

    internal static class HttpClientProvider
    {
        private static HttpClient _clientInstance = null;
        private static readonly object padlock = new object();

        internal static HttpClient Client
        {
            get
            {
                // Fast path: once the client is published, readers skip the lock.
                if (_clientInstance != null)
                {
                    return _clientInstance;
                }

                lock (padlock)
                {
                    // Checked again under the lock so that two threads racing past the first check
                    // create only one client.
                    if (_clientInstance == null)
                    {
                        // With an infinite timeout the client never gives up on its own, so any
                        // time limit must come from cancellation tokens.
                        var client = 
                            new HttpClient(new HttpClientHandler()
                                { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }
                            ) { Timeout = Timeout.InfiniteTimeSpan };
                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                        // The fully configured client is published with a volatile write, so it is
                        // stored only after its headers are set.
                        Volatile.Write(ref _clientInstance, client);
                    }

                    return _clientInstance;
                }
            }
        }
    }
}
