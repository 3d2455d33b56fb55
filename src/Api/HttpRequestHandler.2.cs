/*
 * Sends one JSON HTTP request through a shared HttpClient and turns each outcome into a Reply,
 * retrying with growing delays when a failure is marked retryable. SendAsync owns the loop: for
 * each attempt it builds a fresh message with BuildRequest and runs it with ExecuteRequestAsync.
 * It stops at the first success or non-retryable failure, after at most one try plus the
 * configured number of retries. ExecuteRequestAsync classifies the response or exception and
 * decides retryability from the retry status list in effect. Cancellation and unexpected
 * exceptions are recorded in the returned Reply instead of propagating.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DentalConfig.Utils;
using DentalConfig;
using System.Net.Http.Headers;

namespace Welnodor.WebPortalClient.Api;

class HttpRequestHandler
{
    private readonly ILogger _logger;
    private readonly HttpClient _client;
    private readonly TimeSpan _defaultRequestTimeout;
    /// <summary>
    /// Base delay before each retry, indexed by retry number; filled once in the constructor and
    /// only read afterwards.
    /// </summary>
    private readonly TimeSpan[] _waitBetweenRetries;
    /// <summary>
    /// Retry status list used whenever a call passes none of its own.
    /// </summary>
    private readonly HttpStatusCode[] _defaultRetryStatusCodes;

    private readonly int _maxRetries;
    private readonly string _clientTrackingId;
    /// <summary>
    /// Shared by all instances; adds 0 to 999 ms to each retry delay, so retries from several
    /// callers are spread apart in time.
    /// </summary>
    private static readonly Random jitter = new Random();

    /// <summary>
    /// The HttpClient is the process-wide instance from HttpClientProvider, so the timeout is
    /// enforced per attempt through a cancellation token in ExecuteRequestAsync.
    /// </summary>
    public HttpRequestHandler(ILogger logger, TimeSpan defaultRequestTimeout, int maxRetries, Guid clientTrackingId, HttpStatusCode[]? defaultRetryStatusCodes)
    {
        _logger = logger;
        _client = HttpClientProvider.Client;
        _defaultRequestTimeout = defaultRequestTimeout;
        _clientTrackingId = clientTrackingId.ToString();
        _defaultRetryStatusCodes = defaultRetryStatusCodes ?? Array.Empty<HttpStatusCode>(); //If defaultRetryStatusCodes is null then Array.Empty<HttpStatusCode>() is used as default value.
        _maxRetries = maxRetries;

        // One delay per retry, doubling from 500 ms: with maxRetries 4 the table is 500, 1000,
        // 2000 and 4000 ms. Zero gives an empty table and no retries, and a negative count makes
        // the array allocation throw.
        _waitBetweenRetries = new TimeSpan[_maxRetries];
        if (_waitBetweenRetries.Length >= 1)
        {
            _waitBetweenRetries[0] = TimeSpan.FromMilliseconds(500);
            for (var i = 1; i < _waitBetweenRetries.Length; i++)
            {
                _waitBetweenRetries[i] = TimeSpan.FromMilliseconds(_waitBetweenRetries[i - 1].TotalMilliseconds * 2);
            }
        }
    }

    /// <summary>
    /// One requestId is used for the result and for every attempt, so all retries carry the same
    /// X-Request-ID header. A null timeout or retry list falls back to the constructor defaults.
    /// </summary>
    public async Task<Reply<TResponseContent>> SendAsync<TRequestContent, TResponseContent>(
        string endpointName,
        HttpMethod method,
        Uri uri,
        TRequestContent? requestContent,
        CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null,
        string? jwtAccessToken = null,
        HttpStatusCode[]? retryStatusCodes = null,
        Dictionary<string, string>? customHeaders = null)
        where TRequestContent : class
        where TResponseContent : class
    {
        var requestId = Guid.NewGuid();
        // Gives the catch blocks a Reply to fill when building or sending throws before any
        // attempt returns.
        var result = new Reply<TResponseContent>(endpointName, requestId);

        if (requestTimeout == null)
            requestTimeout = _defaultRequestTimeout;

        if (retryStatusCodes == null)
            retryStatusCodes = _defaultRetryStatusCodes;

        try
        {
            // The caller's token is only checked between steps and is not passed to the HTTP call,
            // so an attempt in progress ends only by response, error or its own timeout.
            cancellationToken.ThrowIfCancellationRequested();

            // BuildRequest runs inside the try, so an exception from building the message, for
            // example from adding a malformed custom header, becomes an "Unexpected exception
            // occurred" reply.
            var request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders);
            _logger.Write(Priority.Trace, $"Send HTTP request (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri})");

            result = await ExecuteRequestAsync<TResponseContent>(endpointName, requestId, request, requestTimeout.Value, retryStatusCodes);
            if (result.IsSuccess())
            {
                return result;
            }            
            else if (result.ShouldAttemptRetry)
            {
                _logger.Write(Priority.Trace, $"Begin retry because request failed (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri})");
                // Retry i uses _waitBetweenRetries[i], so the loop runs at most _maxRetries times;
                // if every retry is still retryable, the loop ends and the last failed result is
                // returned.
                for (var i = 0; i < _maxRetries; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Example with maxRetries 3: the waits are 500, 1000 and 2000 ms, each plus 0
                    // to 999 ms of jitter.
                    var waitTimeToApply = _waitBetweenRetries[i] + TimeSpan.FromMilliseconds(jitter.Next(0, 1000));
                    if (i == 0 && result.HasStatusCode(HttpStatusCode.TooManyRequests)) // When TooManyRequests is returned we expect the server to need more time, so we add 500ms to the wait time.
                    {
                        waitTimeToApply = waitTimeToApply.Add(TimeSpan.FromMilliseconds(500));
                    }
                    // The delay is not tied to cancellationToken, so cancellation during the wait
                    // is noticed only by the check after it.
                    await Task.Delay(waitTimeToApply);

                    cancellationToken.ThrowIfCancellationRequested();

                    request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders); //This method creates a content stream, therefore it is easier to rebuild the request.
                    _logger.Write(Priority.Trace, $"Retry request (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri}, Attempt={i + 1})");

                    ErrorReporting.AddSessionEvent($"WebPortalClient.HttpRequestHandler.SendAsync.RetryRequest(Endpoint={endpointName}, RequestId={requestId}, Attempt={i + 1})");

                    // Each attempt replaces result, so the errors of earlier attempts are not
                    // kept.
                    result = await ExecuteRequestAsync<TResponseContent>(endpointName, requestId, request, requestTimeout.Value, retryStatusCodes);
                    if (result.IsSuccess() || !result.ShouldAttemptRetry)
                    {
                        return result;
                    }
                }
            }
        }
        catch (OperationCanceledException ex)
        {
            // Reached from the ThrowIfCancellationRequested checks; ExecuteRequestAsync catches
            // cancellations of its own timeout and reports them as retryable timeouts instead.
            _logger.Write(Priority.Debug, $"HTTP request cancelled (RequestId={requestId}, Method={method}, URI={uri})");

            // The result keeps the fields of the last completed attempt, such as its status code;
            // only the exception and message are overwritten.
            result.Exception = ex;
            result.ErrorMessage = "HTTP request cancelled";
        }
        catch (Exception ex)
        {
            _logger.Write(Priority.Trace, $"HTTP request failed with exception (RequestId={requestId}, Method={method}, URI={uri}, Exception={ex})");

            result.Exception = ex;
            result.ErrorMessage = "Unexpected exception occurred";
        }

        return result;
    }

    /// <summary>
    /// Runs a single attempt on a new Reply, setting StatusCode, Content, ErrorMessage, Exception
    /// and ShouldAttemptRetry; HTTP, network and timeout failures come back as Reply fields.
    /// </summary>
    private async Task<Reply<TResponseContent>> ExecuteRequestAsync<TResponseContent>(string endpointName, Guid requestId, HttpRequestMessage request, TimeSpan requestTimeout, HttpStatusCode[] retryStatusCodes)
        where TResponseContent : class
    {
        var result = new Reply<TResponseContent>(endpointName, requestId);
        // The token source enforces the per-attempt timeout: with a 30 s timeout the send is
        // cancelled after 30 s, and that cancellation is caught below as a retryable timeout.
        var cts = new CancellationTokenSource();
        cts.CancelAfter(requestTimeout);

        try
        {
            // ResponseHeadersRead lets the send complete once the headers arrive; the body is read
            // afterwards while the response is still open.
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
            {
                // Disposing here stops the timer, so the timeout covers only the wait for headers
                // and not the body read below; the second Dispose in finally has no further
                // effect.
                cts.Dispose();
                _logger.Write(Priority.Trace, $"HTTP response received (RequestId={requestId}, StatusCode={response.StatusCode})");

                result.StatusCode = response.StatusCode;
                // An empty body fails even with a 2xx status, and such a reply is marked
                // retryable only for an error status in the retry list.
                if (response.Content == null || response.Content.Headers.ContentLength == 0)
                {
                    result.ErrorMessage = "Response content was null";
                    if (!response.IsSuccessStatusCode && retryStatusCodes.Contains(response.StatusCode))
                    {
                        result.ShouldAttemptRetry = true;
                    }
                    _logger.Write(Priority.Trace, $"Request failed because response content was NULL (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri})");

                    return result;
                }

                // The whole body is read as text, because it is needed both for deserialization
                // and for error messages and logs.
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // A body of literal null deserializes to null and is handled below as a
                        // failure; malformed JSON throws and is caught.
                        result.Content = JsonConvert.DeserializeObject<TResponseContent>(responseBody);
                        if (result.Content == null)
                        {
                            result.ErrorMessage = "Failed to deserialize response";
                            _logger.Write(Priority.Trace, $"Failed to deserialize response (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri}, StatusCode={response.StatusCode}, ResponseBody={responseBody})");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.ErrorMessage = "Failed to deserialize response";
                        result.Exception = ex;
                        _logger.Write(Priority.Trace, $"Failed to deserialize response (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri}, StatusCode={response.StatusCode}, ResponseBody={responseBody}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)})");
                    }
                }
                else
                {
                    // The server's error body becomes the message, compacted to one line when it
                    // is a JSON object.
                    result.ErrorMessage = TryRemoveIndentationFromJson(responseBody);

                    // Whether a failed status is retried depends only on the list in effect for
                    // this call.
                    if (retryStatusCodes.Contains(response.StatusCode))
                    {
                        result.ShouldAttemptRetry = true;
                    }

                    _logger.Write(Priority.Trace, $"Request failed (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri}, StatusCode={response.StatusCode}, ErrorMessage={result.ErrorMessage})");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Write(Priority.Trace, $"Request failed because exception occurred (RequestId={requestId}, Method={request.Method}, URI={request.RequestUri}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)})");

            // A timeout from the token source surfaces as TaskCanceledException, a subclass of
            // OperationCanceledException. It is retryable and stores no Exception, so IsCancelled
            // stays false on such a reply.
            if (ex is TimeoutException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                result.ErrorMessage = "Timeout occurred";
                result.ShouldAttemptRetry = true;
            }
            else if (ex is HttpRequestException)
            {
                result.Exception = ex;
                result.ErrorMessage = "HttpRequestException occurred";
                result.ShouldAttemptRetry = true; //Examples: No route to host, Host could not be resolved, Network is down
            }
            else
            {
                // Any other exception is kept on the reply and is not retried.
                result.Exception = ex;
                result.ErrorMessage = "Unexpected exception occurred";
            }
        }
        finally
        {
            cts.Dispose();
            // A failure gets a one-line summary, including exception text, for error reporting; a
            // success leaves it unset.
            if (!result.IsSuccess())
            {
                result.ErrorReportingAdditionalMessage = $"WebPortalClient.HttpRequestHandler.ExecuteRequestAsync({result.GetFormattedErrorMessage(true)})";
            }
        }

        return result;
    }

    /// <summary>
    /// Creates a new message on every call, since an HttpRequestMessage that was already sent
    /// cannot be sent again; the body is serialized afresh each time.
    /// </summary>
    private HttpRequestMessage BuildRequest<TRequestContent>(HttpMethod method, Uri uri, TRequestContent? requestContent, Guid requestId, string? jwtAccessToken = null, Dictionary<string, string>? customHeaders = null)
        where TRequestContent : class
    {
        // A null body sends no content, as the GET calls do.
        var content = requestContent != null
            ? CreateJsonContent<TRequestContent>(requestContent)
            : null;

        var request = new HttpRequestMessage(method, uri)
        {
            Content = content,
            Version = HttpVersion.Version11,
        };

        // The Bearer header is set only for a non-empty token, so an empty token from a context
        // without a session sends no Authorization header.
        if (string.IsNullOrEmpty(jwtAccessToken) == false)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwtAccessToken);
        }

        if (customHeaders != null)
        {
            foreach (var header in customHeaders)
            {
                // Headers.Add validates name and value and throws for malformed ones or for
                // content headers such as Content-Type; the exception propagates to SendAsync.
                request.Headers.Add(header.Key, header.Value);
            }
        }

        //Add here custom http headers which are needed for every request
        request.Headers.Add("X-Client-ID", _clientTrackingId);
        request.Headers.Add("X-Request-ID", requestId.ToString());

        return request;
    }

    /// <summary>
    /// Returns "" for null or empty input. A body {newline, two spaces, "errorMessage": "x",
    /// newline} becomes {"errorMessage":"x"}. Plain text or a JSON array makes JObject.Parse throw,
    /// and the text is then returned unchanged.
    /// </summary>
    private string TryRemoveIndentationFromJson(string message)
    {
        if (string.IsNullOrEmpty(message))
            return "";

        try
        {
            // example http response body: "{\r\n  \"errorMessage\": \"No active transaction for client id application052b3ac0-1fb7-4210-bea3-0097cf97fab0-39388-135657163 on this job!\"\r\n}"
            //
            // We want to remove the \r = carriage return and \n = line feed
            // details: https://en.wikipedia.org/wiki/ASCII

            var jsonObj = JObject.Parse(message);

            if (jsonObj == null)
                return message;

            return jsonObj.ToString(Formatting.None);
        }
        catch (Exception)
        {
            return message; // If any error happens in this function we can simply return the original 'message'
        }
    }

    /// <summary>
    /// Serializes with default Json.NET settings to UTF-8 bytes and labels them application/json,
    /// with no charset parameter.
    /// </summary>
    private HttpContent CreateJsonContent<T>(T body) where T : class
    {
        return new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)))
        {
            Headers =
            {
                ContentType = new MediaTypeHeaderValue("application/json")
            }
        };
    }
}
