using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Device-side API surface; generic Get/Post helpers sit beside typed calls the agent worker uses.
/// </summary>
public interface IApiClient
{
    Task<TOut> GetAsync<TOut>(string path, CancellationToken ct = default);
    Task<TOut> PostAsync<TIn, TOut>(string path, TIn body, CancellationToken ct = default);
    Task PostAsync<TIn>(string path, TIn body, CancellationToken ct = default);

    // Typed helpers used by the device agent worker
    Task<EnrollResponse> EnrollAsync(string pairingCode, CancellationToken ct = default);
    /// <summary>
    /// The response from this call feeds the tray's last check-in time.
    /// </summary>
    Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default);
    /// <summary>
    /// Result replaces the cached copy through IPolicyStore.Set.
    /// </summary>
    Task<Policy> FetchPolicyAsync(CancellationToken ct = default);
    /// <summary>
    /// Events are sent as one batch; the response type carries the server's acknowledgement.
    /// </summary>
    Task<ActivityBatchResponse> ReportActivityAsync(IEnumerable<ActivityEvent> events, CancellationToken ct = default);
    /// <summary>
    /// eventType identifies the tamper category; details is optional free-form context and may be
    /// null.
    /// </summary>
    Task ReportTamperAsync(string eventType, IReadOnlyDictionary<string, object>? details = null, CancellationToken ct = default);

    /// <summary>
    /// Atomically consume a stop-delay code via the
    /// POST /v1/devices/me/stop-delay/{code}/verify endpoint. Returns a
    /// typed <see cref="StopCheck"/> so callers can act on the
    /// transient (<see cref="StopCheck.Offline"/> on transport failure;
    /// <see cref="StopCheck.RateLimited"/> on HTTP 429) without reading
    /// HTTP status codes.
    /// </summary>
    Task<StopCheck> VerifyStopCodeAsync(string code, CancellationToken ct = default);
}
