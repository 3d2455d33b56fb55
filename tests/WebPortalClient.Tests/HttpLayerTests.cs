/*
 * Exercises the HTTP request handler and the portal API client against local test servers:
 * retrying on configured status codes, checking signed responses, and posting token refreshes.
 * Each test builds either a handler through NewHandler or a full WebPortalApiClient. It sends real
 * requests to a TestHttpServer or StandInServer, whose callbacks count and shape the replies. It
 * then asserts on the returned result's success flag, status code, error message and exception.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Welnodor.WebPortalClient.Api;
using Welnodor.WebPortalClient.Api.LicenseServer.Requests;
using Welnodor.WebPortalClient.Api.LicenseServer.Responses;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.Api.WebPortal;
using Welnodor.WebPortalClient.Api.WebPortal.Requests;
using Welnodor.WebPortalClient.Api.WebPortal.Responses;
using Welnodor.WebPortalClient.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortalServer;

namespace Welnodor.WebPortalClient.Tests;

public class HttpLayerTests
{
    /// <summary>
    /// The handler sends an X-Client-ID header and lists 503 as the only status to retry. A 401
    /// therefore comes back after one attempt, which the first test relies on.
    /// </summary>
    private static HttpRequestHandler NewHandler(IResponseSignaturValidator validator) =>
        new(Logger.Ignore, TimeSpan.FromSeconds(10), 2, new Dictionary<string, string> { ["X-Client-ID"] = "test" },
            new[] { HttpStatusCode.ServiceUnavailable }, validator);

    [Fact]
    public async Task A_503_is_retried_until_the_200_and_a_401_is_not_retried()
    {
        // Counts requests per path so the test can prove how many attempts the handler made.
        var calls = new Dictionary<string, int>();
        // The first call to /flaky answers 503 and every later one 200; any other path answers
        // 401. So /flaky sees 503 then 200 (two calls), and /refused sees 401 once.
        using var server = new TestHttpServer((request, _) =>
        {
            var path = request.Url!.AbsolutePath;
            calls[path] = calls.GetValueOrDefault(path) + 1;
            return path == "/flaky" && calls[path] == 1 ? (503, "{\"error\":\"busy\"}", null)
                : path == "/flaky" ? (200, "{\"time\":\"2026-01-01T00:00:00+00:00\"}", null)
                : (401, "{\"error\":\"Unauthorized\"}", null);
        });
        // The validator is only needed to build the handler; these calls do not pass
        // isResponseSigned.
        var handler = NewHandler(new ResponseSignaturValidator(TestKeys.KeyProviderFor(new TestKeys().CertificateBase64)));

        var flaky = await handler.SendAsync<object, ServerTimeResponse>(HttpMethod.Get, server.Uri("flaky"), null, CancellationToken.None);
        var refused = await handler.SendAsync<object, ServerTimeResponse>(HttpMethod.Get, server.Uri("refused"), null, CancellationToken.None);

        Assert.True(flaky.IsSuccess());
        // Two calls to /flaky: the 503 caused exactly one retry, which got the 200.
        Assert.Equal(2, calls["/flaky"]);
        Assert.False(refused.IsSuccess());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // A 401 is not in the retry list, so the handler stops after one attempt and returns a
        // failed result rather than throwing.
        Assert.Equal(1, calls["/refused"]);
    }

    [Fact]
    public async Task A_signed_case_order_reply_is_accepted_only_with_a_matching_signature()
    {
        var keys = new TestKeys();
        // Flipped between the two requests; the server closure reads it on each call, so the
        // second reply is signed over different bytes than it sends.
        var tamper = false;
        using var server = new TestHttpServer((request, body) =>
        {
            const string reply = "{\"approved\":true,\"correlationId\":\"c1\"}";
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var nonce = RandomNumberGenerator.GetBytes(16);
            // The signed bytes are timestamp text, raw nonce, method, request URL as received,
            // request body and reply text, in that order. With tamper set, the signature covers
            // the reply with false while the body sent still says true, so validation must fail.
            var data = Encoding.UTF8.GetBytes(timestamp).Concat(nonce).Concat(Encoding.UTF8.GetBytes("POST"))
                .Concat(Encoding.UTF8.GetBytes(request.Url!.OriginalString)).Concat(body)
                .Concat(Encoding.UTF8.GetBytes(tamper ? reply.Replace("true", "false") : reply)).ToArray();
            var signature = Convert.ToBase64String(keys.Rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The header packs five colon-separated fields: a leading 1, the timestamp, the base64
            // nonce, the base64 signature and a key id. The validator must rebuild the same byte
            // sequence from these.
            return (200, reply, new Dictionary<string, string> { ["x-signature"] = $"1:{timestamp}:{Convert.ToBase64String(nonce)}:{signature}:kid1" });
        });
        // The validator trusts the certificate of the same key pair the server signs with.
        var handler = NewHandler(new ResponseSignaturValidator(TestKeys.KeyProviderFor(keys.CertificateBase64)));
        var request = new CaseOrderRequest { OrderType = "open", CorrelationId = "c1" };

        // isResponseSigned makes the handler check the x-signature header before accepting the
        // reply.
        var accepted = await handler.SendAsync<CaseOrderRequest, CaseOrderResponse>(HttpMethod.Post, server.Uri("case-orders"), request, CancellationToken.None, isResponseSigned: true);
        tamper = true;
        var refused = await handler.SendAsync<CaseOrderRequest, CaseOrderResponse>(HttpMethod.Post, server.Uri("case-orders"), request, CancellationToken.None, isResponseSigned: true);

        Assert.True(accepted.IsSuccess());
        Assert.False(refused.IsSuccess());
        // A bad signature comes back as a failed result carrying InvalidSignatureException, not as
        // a thrown exception.
        Assert.Equal("Invalid response signature", refused.ErrorMessage);
        Assert.IsType<InvalidSignatureException>(refused.Exception);
    }

    [Fact]
    public async Task RefreshToken_posts_to_the_refreshToken_link_and_a_410_carries_the_error_body()
    {
        using var server = StandInServer.Start(users: new[] { ("alice", "secret") });
        using var store = new TestStore();
        var config = TestClient.CreateConfig(server, Path.GetTempPath());
        var apiClient = new WebPortalApiClient(Logger.Ignore, config.WebPortalApiClientConfig, new WebPortalRequestContextProvider(await store.OpenAsync()),
            Guid.NewGuid(), new Dictionary<string, string>(), new ResponseSignaturValidator(config.SessionKeyProvider));
        // Fetches the link table first; RefreshToken finds its URL through the context built from
        // these links.
        var links = await apiClient.GetApiLinksAsync(new ApiLinksRequest("test-client", "1.0", ApiVersion.V1, "App", new Version(1, 0), "Vendor", 1, null, 1), CancellationToken.None);
        var context = new WebPortalRequestContext(ApiVersion.V1, null, ApiLinks.CreateFromLinks(links.Content));
        var login = JObject.Parse(server.CreateLoginMessageJson("alice"));
        // The refresh token and session id come from a login message the server creates directly,
        // without a login round trip.
        var request = new RefreshTokenRequest { GrantType = "refresh_token", RefreshToken = (string)login["refreshToken"], ClientId = "test-client" };

        var refreshed = await apiClient.RefreshToken(request, context);
        // Ending the session on the server makes the same request come back 410 Gone.
        server.ExpireSession((string)login["sessionId"]);
        var expired = await apiClient.RefreshToken(request, context);

        Assert.True(refreshed.IsSuccess());
        // The refresh keeps the refresh token but issues a new access token.
        Assert.Equal((string)login["refreshToken"], refreshed.Content.RefreshToken);
        Assert.NotEqual((string)login["accessToken"], refreshed.Content.AccessToken);
        Assert.Equal(HttpStatusCode.Gone, expired.StatusCode);
        // For a failed request, ErrorMessage holds the raw response body, which parses as an
        // ErrorResponse.
        Assert.Equal("Session expired", JsonConvert.DeserializeObject<ErrorResponse>(expired.ErrorMessage).Error);
    }
}
