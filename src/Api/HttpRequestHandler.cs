/*
 * Sends JSON HTTP requests through a shared client and wraps each outcome in a Reply instead of
 * throwing. Each public SendAsync builds a fresh message with BuildRequest and runs one attempt
 * through ExecuteRequestAsync. If that attempt marks itself retryable, SendAsync repeats it up to
 * the configured retry count, with doubling delays plus random jitter. ExecuteRequestAsync applies
 * a per-attempt timeout, can verify a response signature, deserializes JSON content in the generic
 * form, and decides whether a failure may be retried. All attempts of one call share a single
 * request ID, sent as the X-Request-ID header, and the generic and non-generic paths differ mainly
 * in how they treat a successful response body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DentalConfig;
using DentalConfig.Utils;
using Welnodor.WebPortalClient.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welnodor.WebPortalClient.Api
{
    internal class HttpRequestHandler
    {
        /// <summary>
        /// Shared by all instances to add 0–999 ms of random jitter to each retry delay, which
        /// spreads out retries from clients that failed at the same moment.
        /// </summary>
        private static readonly Random jitter = new Random();

        private readonly ILogger _logger;
        private readonly HttpClient _client;
        private readonly TimeSpan _defaultRequestTimeout;
        /// <summary>
        /// Base delay before each retry, indexed by retry number and filled once in the constructor
        /// as a doubling series starting at 500 ms.
        /// </summary>
        private readonly TimeSpan[] _waitBetweenRetries;
        /// <summary>
        /// Status codes that make a failed response retryable when the caller passes no list of its
        /// own; empty when none were configured.
        /// </summary>
        private readonly HttpStatusCode[] _defaultRetryStatusCodes;
        private readonly IResponseSignaturValidator _responseSignatureValidator;
        /// <summary>
        /// Number of retries after the first attempt, so one SendAsync call sends at most this many
        /// requests plus one.
        /// </summary>
        private readonly int _maxRetries;
        private readonly Dictionary<string, string> _defaultRequestHeaders;

        public HttpRequestHandler(
            ILogger logger,
            TimeSpan defaultRequestTimeout,
            int maxRetries,
            Dictionary<string, string> defaultRequestHeaders,
            HttpStatusCode[] defaultRetryStatusCodes,
            IResponseSignaturValidator responseSignaturValidator)
        {
            _logger = logger;
            // The client comes from HttpClientProvider rather than being created here, and this
            // handler never disposes it.
            _client = HttpClientProvider.Client;
            _defaultRequestTimeout = defaultRequestTimeout;
            // A null dictionary becomes an empty one, so BuildRequest can iterate it without
            // further checks.
            _defaultRequestHeaders = defaultRequestHeaders ?? new Dictionary<string, string>();
            _defaultRetryStatusCodes = defaultRetryStatusCodes ?? Array.Empty<HttpStatusCode>();
            // Required even when no request asks for a signed response, because BuildRequest and
            // the attempt methods call it without a null check.
            _responseSignatureValidator = responseSignaturValidator ?? throw new ArgumentNullException(nameof(responseSignaturValidator));
            _maxRetries = maxRetries;

            // One delay slot per retry; with zero retries the array is empty and the retry loops
            // in SendAsync never run.
            _waitBetweenRetries = new TimeSpan[_maxRetries];
            if (_waitBetweenRetries.Length >= 1)
            {
                _waitBetweenRetries[0] = TimeSpan.FromMilliseconds(500);
                for (var i = 1; i < _waitBetweenRetries.Length; i++)
                {
                    // Each delay doubles the previous one, so for three retries the base delays
                    // are 500, 1000 and 2000 ms.
                    _waitBetweenRetries[i] = TimeSpan.FromMilliseconds(_waitBetweenRetries[i - 1].TotalMilliseconds * 2);
                }
            }
        }

        /// <summary>
        /// Sends a request whose successful response must carry a JSON body of TResponseContent,
        /// retrying failures that are marked retryable. Cancellation and unexpected exceptions are
        /// caught and stored in the returned Reply instead of being thrown. A null requestContent
        /// sends no body, and a null timeout or null retry code list falls back to the handler
        /// defaults.
        /// </summary>
        public async Task<Reply<TResponseContent>> SendAsync<TRequestContent, TResponseContent>(
            HttpMethod method,
            Uri uri,
            TRequestContent requestContent,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = null,
            string jwtAccessToken = null,
            HttpStatusCode[] retryStatusCodes = null,
            Dictionary<string, string> customHeaders = null,
            bool isResponseSigned = false,
            Func<Reply, bool> retryResponsePredicate = null)
            where TRequestContent : class
            where TResponseContent : class
        {
            // Generated once per call and reused by every retry, so the logs and the X-Request-ID
            // header tie all attempts of this call together.
            var requestId = Guid.NewGuid();
            var endpoint = uri.ToString();
            // Placeholder reply, so the catch blocks below have an object to fill if the call is
            // cancelled or fails before the first attempt returns.
            var result = new Reply<TResponseContent>(endpoint, requestId);

            if (!requestTimeout.HasValue)
            {
                requestTimeout = _defaultRequestTimeout;
            }

            if (retryStatusCodes == null)
            {
                retryStatusCodes = _defaultRetryStatusCodes;
            }

            try
            {
                // Checked before anything is built, so an already-cancelled token yields a
                // cancelled Reply without any request being sent.
                cancellationToken.ThrowIfCancellationRequested();

                var request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders, isResponseSigned);

                _logger.Write(Priority.Trace, $"Send HTTP request (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint})");

                // The caller's cancellation token is not passed to the attempt, which only uses
                // its own timeout; cancellation is noticed at the checks between attempts.
                result = await ExecuteRequestAsync<TResponseContent>(endpoint, requestId, request, requestTimeout.Value, retryStatusCodes, isResponseSigned, retryResponsePredicate).ConfigureAwait(false);
                if (result.IsSuccess())
                {
                    return result;
                }
                // Non-success results not marked retryable, such as a missing body or a failed
                // deserialization, fall through and are returned at the end of the method.
                if (result.ShouldAttemptRetry)
                {
                    _logger.Write(Priority.Trace, $"Begin retry because request failed (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint})");

                    // i counts retries, not attempts. The loop stops early on success or on a
                    // failure not marked retryable; when it runs out, the last failed result is
                    // returned.
                    for (var i = 0; i < _maxRetries; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The delay is the base step plus 0–999 ms of jitter; for example, the
                        // second retry (i = 1) waits between 1000 and 1999 ms.
                        var waitBetweenRetries = _waitBetweenRetries[i] + TimeSpan.FromMilliseconds(jitter.Next(0, 1000));
                        // A 429 on the first attempt adds another 500 ms to the first wait, making
                        // it 1000–1999 ms instead of 500–1499 ms.
                        if (i == 0 && result.HasStatusCode(HttpStatusCode.TooManyRequests))
                        {
                            waitBetweenRetries = waitBetweenRetries.Add(TimeSpan.FromMilliseconds(500));
                        }

                        // The delay itself ignores the token, so a cancellation during the wait is
                        // only picked up by the check right after it.
                        await Task.Delay(waitBetweenRetries).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();

                        // A new message is built for each attempt because HttpClient cannot send
                        // an HttpRequestMessage that has already been sent.
                        request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders, isResponseSigned);

                        _logger.Write(Priority.Trace, $"Retry request (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint}, Attempt={i + 1})");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.HttpRequestHandler.SendAsync.RetryRequest(Endpoint={endpoint}, RequestId={requestId}, Attempt={i + 1})");

                        result = await ExecuteRequestAsync<TResponseContent>(endpoint, requestId, request, requestTimeout.Value, retryStatusCodes, isResponseSigned, retryResponsePredicate).ConfigureAwait(false);
                        // Only the latest attempt's retry flag counts, so a non-retryable failure
                        // ends the loop even if earlier failures were retryable.
                        if (result.IsSuccess() || !result.ShouldAttemptRetry)
                        {
                            return result;
                        }
                    }
                }
            }
            catch (OperationCanceledException operationCanceledException)
            {
                // Cancellation is written onto whichever Reply was assigned last, so a cancelled
                // retry keeps the previous attempt's status code and headers but gets a new error
                // message and exception.
                _logger.Write(Priority.Debug, $"HTTP request cancelled (RequestId={requestId}, Method={method}, Endpoint={endpoint})");
                result.Exception = operationCanceledException;
                result.ErrorMessage = "HTTP request cancelled";
            }
            catch (Exception exception)
            {
                // Any other exception, for example from serializing the request content or adding
                // an invalid header in BuildRequest, is stored in the Reply instead of being
                // thrown.
                _logger.Write(Priority.Trace, $"HTTP request failed with exception (RequestId={requestId}, Method={method}, Endpoint={endpoint}, Exception={exception})");
                result.Exception = exception;
                result.ErrorMessage = "Unexpected exception occurred";
            }

            // Reached after a caught exception or after every retry has failed; the Reply then
            // holds the last attempt's status and messages.
            return result;
        }

        /// <summary>
        /// Same retry flow as the generic overload, for calls that do not read a successful
        /// response body; success then depends only on the status code and, when requested, the
        /// signature.
        /// </summary>
        public async Task<Reply> SendAsync<TRequestContent>(
            HttpMethod method,
            Uri uri,
            TRequestContent requestContent,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = null,
            string jwtAccessToken = null,
            HttpStatusCode[] retryStatusCodes = null,
            Dictionary<string, string> customHeaders = null,
            bool isResponseSigned = false,
            Func<Reply, bool> retryResponsePredicate = null)
            where TRequestContent : class
        {
            var requestId = Guid.NewGuid();
            var endpoint = uri.ToString();
            var result = new Reply(endpoint, requestId);

            if (!requestTimeout.HasValue)
            {
                requestTimeout = _defaultRequestTimeout;
            }

            if (retryStatusCodes == null)
            {
                retryStatusCodes = _defaultRetryStatusCodes;
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();


                var request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders, isResponseSigned);

                _logger.Write(Priority.Trace, $"Send HTTP request (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint})");

                // Runs the non-generic attempt, which returns on a 2xx status without reading the
                // body.
                result = await ExecuteRequestAsync(endpoint, requestId, request, requestTimeout.Value, retryStatusCodes, isResponseSigned, retryResponsePredicate).ConfigureAwait(false);
                if (result.IsSuccess())
                {
                    return result;
                }
                if (result.ShouldAttemptRetry)
                {
                    _logger.Write(Priority.Trace, $"Begin retry because request failed (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint})");

                    for (var i = 0; i < _maxRetries; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var waitBetweenRetries = _waitBetweenRetries[i] + TimeSpan.FromMilliseconds(jitter.Next(0, 1000));
                        if (i == 0 && result.HasStatusCode(HttpStatusCode.TooManyRequests))
                        {
                            waitBetweenRetries = waitBetweenRetries.Add(TimeSpan.FromMilliseconds(500));
                        }

                        await Task.Delay(waitBetweenRetries).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();

                        request = BuildRequest(method, uri, requestContent, requestId, jwtAccessToken, customHeaders, isResponseSigned);

                        _logger.Write(Priority.Trace, $"Retry request (RequestId={requestId}, Method={request.Message.Method}, Endpoint={endpoint}, Attempt={i + 1})");
                        ErrorReporting.AddSessionEvent($"WebPortalClient.HttpRequestHandler.SendAsync.RetryRequest(Endpoint={endpoint}, RequestId={requestId}, Attempt={i + 1})");

                        result = await ExecuteRequestAsync(endpoint, requestId, request, requestTimeout.Value, retryStatusCodes, isResponseSigned, retryResponsePredicate).ConfigureAwait(false);
                        if (result.IsSuccess() || !result.ShouldAttemptRetry)
                        {
                            return result;
                        }
                    }
                }
            }
            catch (OperationCanceledException operationCanceledException)
            {
                // Cancellation and exception handling match the generic overload.
                _logger.Write(Priority.Debug, $"HTTP request cancelled (RequestId={requestId}, Method={method}, Endpoint={endpoint})");
                result.Exception = operationCanceledException;
                result.ErrorMessage = "HTTP request cancelled";
            }
            catch (Exception exception)
            {
                _logger.Write(Priority.Trace, $"HTTP request failed with exception (RequestId={requestId}, Method={method}, Endpoint={endpoint}, Exception={exception})");
                result.Exception = exception;
                result.ErrorMessage = "Unexpected exception occurred";
            }

            return result;
        }
        /// <summary>
        /// Execute http request once
        /// </summary>
        private async Task<Reply<TResponseContent>> ExecuteRequestAsync<TResponseContent>(
            string endpoint,
            Guid requestId,
            Request request,
            TimeSpan requestTimeout,
            HttpStatusCode[] retryStatusCodes,
            bool isResponseSigned = false,
            Func<Reply, bool> retryResponsePredicate = null)
            where TResponseContent : class
        {
            // A fresh Reply for each attempt, so flags and messages from an earlier attempt never
            // carry over.
            var result = new Reply<TResponseContent>(endpoint, requestId);

            var requestMessage = request.Message;
            var cts = new CancellationTokenSource();
            cts.CancelAfter(requestTimeout);

            try
            {
                // ResponseHeadersRead lets the call return as soon as the headers arrive; the body
                // is read separately below.
                using (var response = await _client
                           .SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                           .ConfigureAwait(false))
                {
                    // Disposing the source stops its timeout timer once the headers have arrived.
                    cts.Dispose();

                    _logger.Write(Priority.Trace, $"HTTP response received (RequestId={requestId}, StatusCode={response.StatusCode})");

                    result.StatusCode = response.StatusCode;
                    result.Headers = response.Headers;

                    // The whole body is buffered as bytes because it may be needed both for
                    // signature verification and for deserialization.
                    var responseBody = response.Content != null
                        ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                        : null;

                    if (response.IsSuccessStatusCode)
                    {
                        // A 2xx response with an empty body, such as a 204, counts as an error on
                        // this path and is not marked retryable.
                        if (responseBody == null || responseBody.Length == 0)
                        {
                            result.ErrorMessage = "Response body is missing";
                            result.Exception = new InvalidDataException("Response body is missing");
                            _logger.Write(Priority.Trace, $"Missing response body (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode})");
                            return result;
                        }

                        // The validator receives the exact body bytes; if it throws, the reply
                        // becomes a failure that is not marked retryable.
                        if (isResponseSigned)
                        {
                            try
                            {
                                _responseSignatureValidator.Verify(request, response, responseBody);
                            }
                            catch (Exception exception)
                            {
                                result.ErrorMessage = "Invalid response signature";
                                result.Exception = exception;
                                _logger.Write(Priority.Trace, $"Invalid response signature (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)})");
                                return result;
                            }
                        }

                        string responseBodyAsString = "";
                        try
                        {
                            // responseBodyAsString is declared outside the try, so the catch can
                            // log whatever text was decoded before deserialization failed.
                            responseBodyAsString = Encoding.UTF8.GetString(responseBody);

                            result.Content = JsonConvert.DeserializeObject<TResponseContent>(responseBodyAsString);
                            // A body such as the JSON literal null deserializes to null; this sets
                            // an error message without an exception, which still makes IsSuccess
                            // false.
                            if (result.Content == null)
                            {
                                result.ErrorMessage = "Failed to deserialize response";
                                _logger.Write(Priority.Trace, $"Failed to deserialize response (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, ResponseBody={responseBodyAsString})");
                            }
                        }
                        catch (Exception exception)
                        {
                            result.ErrorMessage = "Failed to deserialize response";
                            result.Exception = exception;
                            _logger.Write(Priority.Trace, $"Failed to deserialize response (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, ResponseBody={responseBodyAsString}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)})");
                        }
                    }
                    else
                    {
                        // For a non-2xx status the body becomes the error message, compacted to
                        // one line when it is a JSON object.
                        result.ErrorMessage = responseBody == null || responseBody.Length == 0
                            ? "Response body is missing"
                            : TryRemoveIndentationFromJson(responseBody);

                        // A failure is retryable only if its status is in the list and the
                        // optional predicate agrees; the predicate already sees StatusCode,
                        // Headers and ErrorMessage.
                        if (retryStatusCodes.Contains(response.StatusCode))
                        {
                            if (retryResponsePredicate == null || retryResponsePredicate(result))
                            {
                                result.ShouldAttemptRetry = true;
                            }
                        }

                        _logger.Write(Priority.Trace, $"Request failed (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, ErrorMessage={result.ErrorMessage})");
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Write(Priority.Trace, $"Request failed because exception occurred (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)})");

                // A timeout from CancelAfter surfaces as TaskCanceledException. It is retried, and
                // no Exception is stored, so IsCancelled stays false and callers see only the
                // message.
                if (exception is TimeoutException || exception is TaskCanceledException ||
                    exception is OperationCanceledException)
                {
                    result.ErrorMessage = "Timeout occurred";
                    result.ShouldAttemptRetry = true;
                }
                else if (exception is HttpRequestException)
                {
                    // Network-level failures keep their exception and are retried.
                    result.Exception = exception;
                    result.ErrorMessage = "HttpRequestException occurred";
                    result.ShouldAttemptRetry = true;
                }
                else
                {
                    // Any other exception is stored but not retried.
                    result.Exception = exception;
                    result.ErrorMessage = "Unexpected exception occurred";
                }
            }
            finally
            {
                // Runs on every path, including the early returns above; those return this same
                // Reply object, so the message set below still reaches the caller.
                cts.Dispose();
                if (!result.IsSuccess())
                {
                    // Produces a text like
                    // WebPortalClient.HttpRequestHandler.ExecuteRequestAsync(Request failed
                    // (Endpoint=..., X-Request-ID=..., StatusCode=503, ErrorMessage=...)).
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.HttpRequestHandler.ExecuteRequestAsync(" + result.GetFormattedErrorMessage() + ")";
                }
            }

            return result;
        }

        /// <summary>
        /// Execute http request for non generic TResponseContent once
        /// </summary>
        private async Task<Reply> ExecuteRequestAsync(
            string endpoint,
            Guid requestId,
            Request request,
            TimeSpan requestTimeout,
            HttpStatusCode[] retryStatusCodes,
            bool isResponseSigned = false,
            Func<Reply, bool> retryResponsePredicate = null)
        {
            // Mirrors the generic attempt, except that a successful response body is never read or
            // deserialized.
            var result = new Reply(endpoint, requestId);

            var requestMessage = request.Message;
            var cts = new CancellationTokenSource();
            cts.CancelAfter(requestTimeout);

            try
            {
                using (var response = await _client
                           .SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                           .ConfigureAwait(false))
                {
                    cts.Dispose();

                    _logger.Write(Priority.Trace, $"HTTP response received (RequestId={requestId}, StatusCode={response.StatusCode})");

                    result.StatusCode = response.StatusCode;
                    result.Headers = response.Headers;

                    if (response.IsSuccessStatusCode)
                    {
                        if (isResponseSigned)
                        {
                            try
                            {
                                // Verified without body bytes, because the body is not read on
                                // this path.
                                _responseSignatureValidator.Verify(request, response);
                            }
                            catch (Exception exception)
                            {
                                result.ErrorMessage = "Invalid response signature";
                                result.Exception = exception;
                                _logger.Write(Priority.Trace, $"Invalid response signature (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)})");
                                return result;
                            }
                        }

                        // A 2xx response with or without a body is a success here, unlike the
                        // generic path, which requires a body.
                        return result;
                    }
                    
                    // The body is read only for non-success statuses, to be used as the error
                    // message.
                    var responseBody = response.Content != null
                        ? await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                        : null;
                    result.ErrorMessage = responseBody == null || responseBody.Length == 0
                        ? "Response body is missing"
                        : TryRemoveIndentationFromJson(responseBody);

                    if (retryStatusCodes.Contains(response.StatusCode))
                    {
                        if (retryResponsePredicate == null || retryResponsePredicate(result))
                        {
                            result.ShouldAttemptRetry = true;
                        }
                    }

                    _logger.Write(Priority.Trace, $"Request failed (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, StatusCode={response.StatusCode}, ErrorMessage={result.ErrorMessage})");
                }
            }
            catch (Exception exception)
            {
                _logger.Write(Priority.Trace, $"Request failed because exception occurred (RequestId={requestId}, Method={requestMessage.Method}, Endpoint={endpoint}, Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception)})");

                // Timeouts and HttpRequestException are retryable, as in the generic attempt;
                // other exceptions are not.
                if (exception is TimeoutException || exception is TaskCanceledException ||
                    exception is OperationCanceledException)
                {
                    result.ErrorMessage = "Timeout occurred";
                    result.ShouldAttemptRetry = true;
                }
                else if (exception is HttpRequestException)
                {
                    result.Exception = exception;
                    result.ErrorMessage = "HttpRequestException occurred";
                    result.ShouldAttemptRetry = true;
                }
                else
                {
                    result.Exception = exception;
                    result.ErrorMessage = "Unexpected exception occurred";
                }
            }
            finally
            {
                cts.Dispose();
                if (!result.IsSuccess())
                {
                    result.ErrorReportingAdditionalMessage = "WebPortalClient.HttpRequestHandler.ExecuteRequestAsync(" + result.GetFormattedErrorMessage() + ")";
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a new HttpRequestMessage and its Request wrapper; both SendAsync overloads call
        /// it once per attempt.
        /// </summary>
        private Request BuildRequest<TRequestContent>(
            HttpMethod method,
            Uri uri,
            TRequestContent requestContent,
            Guid requestId,
            string jwtAccessToken = null,
            Dictionary<string, string> customHeaders = null,
            bool isResponseSigned = false)
            where TRequestContent : class
        {
            HttpContent httpContent = null;
            byte[] serializedBodyForSigning = null;
            if (requestContent != null)
            {
                // The content is serialized once with Json.NET to UTF-8, and exactly those bytes
                // are sent and also kept on the Request for signature checks.
                serializedBodyForSigning = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestContent));
                httpContent = new ByteArrayContent(serializedBodyForSigning);
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            var requestMessage = new HttpRequestMessage(method, uri)
            {
                Content = httpContent,
                Version = HttpVersion.Version11
            };

            // A null or empty token sends no Authorization header.
            if (!string.IsNullOrEmpty(jwtAccessToken))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwtAccessToken);
            }

            if (_defaultRequestHeaders != null)
            {
                // Entries with an empty key or value are skipped. Add throws for names that belong
                // on content headers, and SendAsync then reports this as an unexpected exception.
                foreach (var header in _defaultRequestHeaders)
                {
                    if (!string.IsNullOrEmpty(header.Key) && !string.IsNullOrEmpty(header.Value))
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                }
            }

            if (customHeaders != null)
            {
                // Custom headers are added after the default ones, and Add does not replace an
                // existing value, so a name found in both dictionaries is added twice instead of
                // overridden.
                foreach (var header in customHeaders)
                {
                    if (!string.IsNullOrEmpty(header.Key) && !string.IsNullOrEmpty(header.Value))
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                }
            }

            // unique identifier of a http request for logging purpose;
            // if the request is re-executed (e.g. after retry), it is expected that the request ID remains the same
            requestMessage.Headers.Add("X-Request-ID", requestId.ToString());

            if (isResponseSigned)
            {
                // Tells the server which signature version to use, taken from the same validator
                // that later checks the response.
                requestMessage.Headers.Add("X-Signature-Version", _responseSignatureValidator.SignatureVersion.ToString());
            }

            // Keeps the body bytes alongside the message; they are null when there is no request
            // content.
            return new Request(method, uri, requestMessage, serializedBodyForSigning);
        }

        /// <summary>
        /// Turns an error body into a one-line string for messages and logs, and falls back to the
        /// raw text whenever the body is not a JSON object.
        /// </summary>
        private string TryRemoveIndentationFromJson(byte[] responseBody)
        {
            if (responseBody == null || responseBody.Length == 0)
            {
                return "";
            }

            var responseBodyAsString = Encoding.UTF8.GetString(responseBody);
            if (string.IsNullOrEmpty(responseBodyAsString))
            {
                return "";
            }

            try
            {
                // JObject.Parse accepts only a JSON object, so arrays, plain text or HTML throw
                // and are returned unchanged; a pretty-printed {"error": "x"} becomes
                // {"error":"x"}.
                var json = JObject.Parse(responseBodyAsString);
                if(json == null)
                {
                    return responseBodyAsString;
                }

                return json.ToString(Formatting.None);
            }
            catch (Exception)
            {
                // Any parse failure falls back to the raw decoded text.
                return responseBodyAsString;
            }
        }
    }
}
