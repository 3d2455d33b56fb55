using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DentalConfig.Utils;

namespace Welnodor.WebPortalClient.Api
{
    /// <summary>
    /// Object that holds the result of a http request
    /// </summary>
    internal class Reply
    {
        public Reply(string endpoint, Guid requestId)
        {
            Endpoint = endpoint;
            RequestId = requestId;
        }

        /// <summary>
        /// The same value is used for every attempt of one SendAsync call and is sent as
        /// X-Request-ID.
        /// </summary>
        public Guid RequestId { get; set; }
        /// <summary>
        /// The called api endpoint
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// The response status code (if http response was recieved)
        /// To check if a response was recieved, check if the HasError property is false
        /// </summary>
        public HttpStatusCode? StatusCode { get; set; }
        /// <summary>
        /// The response headers (if http response was recieved)
        /// To check if a response was recieved, check if the HasError property is false
        /// </summary>
        public HttpResponseHeaders Headers { get; set; }
        /// <summary>
        /// A descriptive error message
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The exception that was thrown
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// An additional message that can be attached to the error reporting
        /// </summary>
        public string ErrorReportingAdditionalMessage { get; set; }

        /// <summary>
        /// returns true if either an error message or an exception is recieved during the http request (indepenent from success or failure http status code)
        /// </summary>
        public bool HasError => HasErrorMessage || HasException;

        /// <summary>
        /// returns true if an error message is recieved during the http request
        /// </summary>
        public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// returns true if an exception is recieved during the http request
        /// </summary>
        public bool HasException => Exception != null;

        /// <summary>
        /// returns true if the request has been cancelled (can only be the case if a CancellationToken is given)
        /// </summary>
        public bool IsCancelled => Exception != null && (Exception.GetType() == typeof(TaskCanceledException) || Exception.GetType() == typeof(OperationCanceledException));

        /// <summary>
        /// returns true if a response is recieved and status code is a success code (if no error is recieved and status code is greater or equals than 200 and smaller than 300)
        /// </summary>
        public bool IsSuccess()
        {
            // A missing StatusCode makes both comparisons false, so a reply without a response is
            // never a success. Any error also fails it, even with a 2xx, for example a body that
            // did not deserialize.
            return !HasError && (StatusCode >= HttpStatusCode.OK && StatusCode < HttpStatusCode.Ambiguous);
        }

        /// <summary>
        /// returns true if a response is recieved and the status code corresponds to the given one (independent if a fault was detected during the request)
        /// </summary>
        public bool HasStatusCode(HttpStatusCode code)
        {
            // Returns false when no response was received, since StatusCode is then null.
            return StatusCode == code;
        }

        /// <summary>
        /// Determines if the request attempted to execute can or should be tested again.
        /// </summary>
        public bool ShouldAttemptRetry { get; set; }

        /// <summary>
        /// Returns a formated error message
        /// </summary>
        /// <param name="includeException">indicates if the inclusion of an exception should be included in the error message</param>
        public string GetFormattedErrorMessage(bool includeException = true, string[] additionalArguments = null)
        {
            // A successful reply yields an empty string.
            if (IsSuccess())
            {
                return "";
            }

            var errorMessageParts = new List<string>();
            if (!string.IsNullOrEmpty(Endpoint))
            {
                errorMessageParts.Add("Endpoint=" + Endpoint);
            }

            if (RequestId != Guid.Empty)
            {
                errorMessageParts.Add($"X-Request-ID={RequestId}");
            }

            if (StatusCode.HasValue)
            {
                errorMessageParts.Add($"StatusCode={(int)StatusCode.Value}");
            }

            // Caller arguments are inserted as given, between StatusCode and ErrorMessage.
            if (additionalArguments?.Length > 0)
            {
                errorMessageParts.AddRange(additionalArguments);
            }

            if (HasErrorMessage)
            {
                errorMessageParts.Add("ErrorMessage=" + ErrorMessage);
            }

            if (HasException && includeException)
            {
                errorMessageParts.Add("Exception=" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(Exception));
            }

            // Reached only when the reply has no endpoint, request ID, status, error or included
            // exception.
            if (errorMessageParts.Count == 0)
            {
                return "Request failed";
            }

            // Example: Request failed (Endpoint=<uri>, X-Request-ID=<guid>, StatusCode=503,
            // ErrorMessage=<text>).
            return "Request failed (" + string.Join(", ", errorMessageParts) + ")";
        }
    }

    /// <summary>
    /// Object that holds the result of a http request
    /// </summary>
    /// <typeparam name="TContent">The content of the http response</typeparam>
    internal sealed class Reply<TContent> : Reply
         where TContent : class
    {
        public Reply(string endpoint, Guid requestId) : base(endpoint, requestId)
        {
        }

        /// <summary>
        /// The content of the http response (if Content is received without an error)
        /// </summary>
        public TContent Content { get; set; }
    }

    /// <summary>
    /// Pairs a sent message with its serialized body. Body is null when the request had no content.
    /// </summary>
    internal class Request
    {
        public HttpMethod Method { get; }
        public Uri Uri { get; }
        public HttpRequestMessage Message { get; }
        public byte[] Body { get; }

        public Request(HttpMethod method, Uri uri, HttpRequestMessage message) : this(method, uri, message, null)
        {
        }

        public Request(HttpMethod method, Uri uri, HttpRequestMessage message, byte[] body)
        {
            // Method, Uri and Message are required; only Body may be null.
            Method = method ?? throw new ArgumentNullException(nameof(method));
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Body = body;
        }
    }

    public class RequestContext
    {
        public RequestContext(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}
