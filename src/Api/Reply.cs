/*
 * Holds the outcome of one HTTP call: the endpoint and request id it belongs to, its status code,
 * error text and exception, and whether a retry makes sense; the generic subclass adds the
 * deserialized body. Success is derived, not stored: it needs a 2xx status and neither an error
 * message nor an exception, so a reply that has a status but also an error message counts as
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DentalConfig.Utils;

namespace Welnodor.WebPortalClient.Api;

class Reply
{
    public Reply(string endpointName, Guid requestId)
    {
        EndpointName = endpointName;
        RequestId = requestId;
    }

    public Guid RequestId { get; set; }

    public string EndpointName { get; set; }

    public HttpStatusCode? StatusCode { get; set; }
    public string ErrorMessage { get; set; }
    public Exception Exception { get; set; }
    public string ErrorReportingAdditionalMessage { get; set; }

    public bool HasError => HasErrorMessage || HasException;

    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasException => Exception != null;

    /// <summary>
    /// Compares exact types only, so other subclasses of OperationCanceledException do not count as
    /// cancelled.
    /// </summary>
    public bool IsCancelled => Exception != null && (Exception.GetType() == typeof(TaskCanceledException) || Exception.GetType() == typeof(OperationCanceledException));

    public bool ShouldAttemptRetry { get; set; }

    /// <summary>
    /// Ambiguous is 300, so the accepted range is 200 to 299. Example: 204 with no error is a
    /// success; 200 with ErrorMessage set, or no status at all, is not.
    /// </summary>
    public bool IsSuccess()
    {
        return !HasError && StatusCode != null && StatusCode >= HttpStatusCode.OK && StatusCode < HttpStatusCode.Ambiguous;
    }

    public bool HasStatusCode(HttpStatusCode code)
    {
        return StatusCode == code;
    }

    /// <summary>
    /// Empty on success; otherwise, for example, "Request failed (Endpoint=AppInfo, StatusCode=503,
    /// ErrorMessage=...)", with the status printed as its number.
    /// </summary>
    public string GetFormattedErrorMessage(bool includeException = true)
    {
        if (IsSuccess())
        {
            return "";
        }

        var details = new List<string>();
        if (!string.IsNullOrEmpty(EndpointName))
        {
            details.Add($"Endpoint={EndpointName}");
        }
        if (RequestId != Guid.Empty)
        {
            details.Add($"X-Request-ID={RequestId}");
        }
        if (StatusCode.HasValue)
        {
            details.Add($"StatusCode={(int)StatusCode.Value}");
        }
        if (HasErrorMessage)
        {
            details.Add($"ErrorMessage={ErrorMessage}");
        }
        if (HasException && includeException)
        {
            details.Add($"Exception={ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(Exception)}");
        }

        // Reached only when none of the parts above were added.
        if (details.Count == 0)
        {
            return "Request failed";
        }

        return $"Request failed ({string.Join(", ", details)})";
    }
}

sealed class Reply<TContent> : Reply where TContent : class
{
    public Reply(string endpointName, Guid requestId) : base(endpointName, requestId)
    {
    }

    /// <summary>
    /// Null until a 2xx body deserializes, and also null on replies built without a request.
    /// </summary>
    public TContent Content { get; set; }
}
