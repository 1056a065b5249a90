using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// A failed API call. StatusCode is the HTTP status, or 0 when no response arrived (network error
/// or timeout).
/// </summary>
public sealed class ApiException : Exception
{
    /// <param name="errorBody">The parsed error body, when the server sent one; its text is already the message.</param>
    public ApiException(int statusCode, string message, string? traceId = null, ApiErrorBody? errorBody = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
        TraceId = traceId ?? errorBody?.TraceId;
    }

    public int StatusCode { get; }

    public string? TraceId { get; }
}
