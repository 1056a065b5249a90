/*
 * Turns calls on device endpoints into JSON HTTP requests and turns their responses into typed
 * results or an ApiException. Every call runs through SendAsync. SendOnceAsync builds the request,
 * attaches the bearer token from ExplicitToken or the token store, and turns transport failures
 * into status 0. ReadOrThrowAsync then maps 204, error statuses, Unit and JSON bodies to a result.
 * The typed endpoint methods fix the paths and bodies. Tamper reports have their Windows event
 * names mapped to API names, and stop codes are sent to an endpoint chosen by digit count.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Options for ApiClient.
/// </summary>
public sealed class ShieldApiOptions
{
    /// <summary>Base URL for the Shield API, e.g. "https://api.parental-control.example/api/v1".</summary>
    public string ApiBaseUrl { get; set; } = "https://api.parental-control.example/api/v1";
    /// <summary>
    /// The ApiClient constructor reads only ApiBaseUrl from these options.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 60;
    public int PolicyRefreshIntervalSeconds { get; set; } = 30;
    public int ActivityFlushIntervalSeconds { get; set; } = 120;
    public int ActivityFlushBatchSize { get; set; } = 100;
}

/// <summary>
/// Concrete HTTP client for device-facing endpoints (/device/*). Auth comes
/// from ITokenStore — every method except Enroll carries the Bearer token.
/// </summary>
public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Null properties are left out, so a TamperRequest whose Details is null is sent without a
    /// details key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    /// <summary>
    /// This is null when the explicit-token constructor is used, and then only ExplicitToken can
    /// supply a bearer token.
    /// </summary>
    private readonly ITokenStore? _tokens;
    private readonly ILogger<ApiClient> _log;

    public ApiClient(HttpClient http, ITokenStore tokens, IOptions<ShieldApiOptions> options, ILogger<ApiClient> log)
    {
        _http = http;
        _tokens = tokens;
        _log = log;

        var settings = options.Value;
        // The trailing slash makes relative paths append. With a base of ".../api/v1",
        // "device/policy" would resolve to ".../api/device/policy" and drop v1.
        var baseUrl = settings.ApiBaseUrl.TrimEnd('/') + "/";
        _http.BaseAddress = new Uri(baseUrl);
        // When this timeout expires, HttpClient throws TaskCanceledException while ct is not
        // cancelled, and SendOnceAsync turns that into ApiException(0, "Request timed out").
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.Accept.Clear();
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Default headers go on every request, including the anonymous enroll call.
        _http.DefaultRequestHeaders.Add("X-Shield-Client", "windows-child/0.1.0");
    }

    public Task<TOut> GetAsync<TOut>(string path, CancellationToken ct = default)
        => SendAsync<object?, TOut>(HttpMethod.Get, path, null, anonymous: false, ct);

    public Task<TOut> PostAsync<TIn, TOut>(string path, TIn body, CancellationToken ct = default)
        => SendAsync<TIn, TOut>(HttpMethod.Post, path, body, anonymous: false, ct);

    /// <summary>
    /// Passing Unit as the response type makes ReadOrThrowAsync skip reading the body.
    /// </summary>
    public Task PostAsync<TIn>(string path, TIn body, CancellationToken ct = default)
        => SendAsync<TIn, ApiClient.Unit>(HttpMethod.Post, path, body, anonymous: false, ct);

    // ==========================================================
    // Typed device-facing endpoints
    // ==========================================================

    public Task<EnrollResponse> EnrollAsync(string pairingCode, CancellationToken ct = default)
    {
        // A blank code fails here, before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingCode);
        var body = new EnrollRequest
        {
            PairingCode = pairingCode,
            DeviceFingerprint = DeviceFingerprint.Generate(),
            Model = Environment.MachineName,
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = typeof(ApiClient).Assembly.GetName().Version?.ToString() ?? "0.1.0",
            Platform = "WINDOWS",
        };
        // anonymous — no Bearer yet
        return SendAsync<EnrollRequest, EnrollResponse>(HttpMethod.Post, "device/enroll", body, anonymous: true, ct);
    }

    public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default)
        => PostAsync<HeartbeatRequest, HeartbeatResponse>("device/heartbeat", request, ct);

    public Task<Policy> FetchPolicyAsync(CancellationToken ct = default)
        => GetAsync<Policy>("device/policy", ct);

    public Task<ActivityBatchResponse> ReportActivityAsync(IEnumerable<ActivityEvent> events, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        // The sequence is enumerated once into the request body before serialization.
        var body = new ActivityBatchRequest { Events = [.. events] };
        return PostAsync<ActivityBatchRequest, ActivityBatchResponse>("device/events/batch", body, ct);
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so "vpn_enabled" is not found and is sent as
    /// DISABLE_ATTEMPT.
    /// </summary>
    private static readonly HashSet<string> ApiTamperTypes = new(StringComparer.Ordinal)
    {
        "ADMIN_REVOKE_ATTEMPT", "ACCESSIBILITY_DISABLED", "UNINSTALL_BLOCKED", "DEV_OPTIONS_ENABLED",
        "VPN_ENABLED", "FACTORY_RESET_ATTEMPT", "ROOT_DETECTED", "OFFLINE_HEARTBEAT", "PIN_SET",
        "UNINSTALL_ATTEMPT", "DISABLE_ATTEMPT", "ACCESSIBILITY_REVOKED", "DEVICE_ADMIN_REVOKED",
        "VPN_KILLED", "APP_FORCE_STOPPED", "PIN_VERIFY_FAILED", "PIN_BRUTE_FORCE_LOCKOUT",
        "ADMIN_DISABLED", "ADMIN_DISABLE_REQUESTED", "PASSWORD_FAILED", "UNINSTALL_ATTEMPTED",
        "DEVICE_SILENT", "SCREEN_TIME_CAP_REACHED", "APP_CAP_REACHED", "BEDTIME_BREACH",
        "USAGE_ACCESS_REVOKED", "LOCATION_PERMISSION_REVOKED", "OVERRIDE_CODE_ISSUED",
        "OVERRIDE_CODE_USED", "OVERRIDE_CODE_FAILED",
    };

    // A few Windows-originated types need collapsing to the nearest API name;
    // types the API does not know fall back to DISABLE_ATTEMPT. This decides
    // the wire `eventType` while the specific code is kept in
    // details.windowsEvent.
    private static string MapTamperType(string windowsName) => windowsName switch
    {
        "SERVICE_STOP_REQUESTED" => "APP_FORCE_STOPPED",
        "REGISTRY_TAMPER_DETECTED" or "DNS_TAMPER_CHECK_FAILED" => "DISABLE_ATTEMPT",
        "DNS_CHANGED_EXTERNALLY" or "DOH_FORWARDER_DOWN" => "VPN_KILLED",
        _ => ApiTamperTypes.Contains(windowsName) ? windowsName : "DISABLE_ATTEMPT",
    };

    /// <summary>
    /// For example, "SERVICE_STOP_REQUESTED" is sent as APP_FORCE_STOPPED with details.windowsEvent
    /// set to the original name. "PIN_SET" passes through with details as given, and an unknown
    /// "FOO" becomes DISABLE_ATTEMPT with windowsEvent "FOO".
    /// </summary>
    public Task ReportTamperAsync(string eventType, IReadOnlyDictionary<string, object?>? details = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);

        // Collapse Windows-only codes to a valid API name; keep the specific
        // `eventType` string as details.windowsEvent (parity with Android's
        // details.androidEvent).
        var mapped = MapTamperType(eventType);
        if (mapped != eventType)
        {
            // Values are copied into a new dictionary, so the caller's dictionary is never
            // modified.
            var enriched = details is null
                ? new Dictionary<string, object?>()
                : new Dictionary<string, object?>(details);
            // The name is cut to its first 100 characters.
            enriched["windowsEvent"] = eventType.Length > 100 ? eventType[..100] : eventType;
            details = enriched;
        }

        var body = new TamperRequest { EventType = mapped, Details = details };
        return PostAsync<TamperRequest>("device/tamper", body, ct);
    }

    // ==========================================================
    // Stop / override code verification
    // Two separate endpoints: 4-digit PIN and 6-digit override code.
    // ==========================================================

    internal static bool MatchesDigits(string s, int n) => s.Length == n && s.All(c => c >= '0' && c <= '9');

    /// <summary>
    /// The code is routed by shape: "1234" goes to the PIN endpoint, "123456" goes to the override
    /// endpoint, and "12345" or "12a4" returns Invalid without a request. A success status gives
    /// Ok, 403 gives Incorrect and 429 gives RateLimited. Any other failure, including 401, 500 and
    /// status 0, gives Offline, while cancellation propagates.
    /// </summary>
    public async Task<StopCheck> VerifyStopCodeAsync(string code, CancellationToken ct = default)
    {
        try
        {
            if (MatchesDigits(code, 4))
            {
                await PostAsync<AntiUninstallPinRequest>("device/verify-anti-uninstall-pin", new AntiUninstallPinRequest(code), ct).ConfigureAwait(false);
            }
            else if (MatchesDigits(code, 6))
            {
                await PostAsync<OverrideCodeRequest>("device/verify-override-code", new OverrideCodeRequest(code), ct).ConfigureAwait(false);
            }
            else
            {
                return StopCheck.Invalid;
            }
            return StopCheck.Ok;
        }
        catch (ApiException ex) when (ex.StatusCode == 403)
        {
            return StopCheck.Incorrect;
        }
        catch (ApiException ex) when (ex.StatusCode == 429)
        {
            return StopCheck.RateLimited;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return StopCheck.Offline;     // fail closed
        }
    }

    // ==========================================================
    // Core send path
    // ==========================================================

    private async Task<TOut> SendAsync<TIn, TOut>(HttpMethod method, string path, TIn? body, bool anonymous, CancellationToken ct)
    {
        // The response is disposed only after ReadOrThrowAsync has read its body, which matters
        // because headers-only completion leaves the body unread until then.
        using var response = await SendOnceAsync(method, path, body, anonymous, ct).ConfigureAwait(false);
        return await ReadOrThrowAsync<TOut>(response, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendOnceAsync<TIn>(HttpMethod method, string path, TIn? body, bool anonymous, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        // GetAsync passes a null body, so GET requests carry no content.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOpts);
        }
        if (!anonymous)
        {
            // An explicit token takes precedence over the store. With neither present, the request
            // still goes out without an Authorization header, and the server decides.
            var token = ExplicitToken.Value ?? _tokens?.AccessToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        try
        {
            // ResponseHeadersRead returns once the headers arrive, and the body is streamed later
            // by ReadOrThrowAsync.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks a call that got no HTTP response, and callers such as GetPolicyAsync
            // branch on it.
            throw new ApiException(0, "Network error — could not reach Shield", null, inner: ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The filter keeps caller cancellation as a plain cancellation, so only the HttpClient
            // timeout becomes status 0.
            throw new ApiException(0, "Request timed out", null, inner: ex);
        }
    }

    private static async Task<TOut> ReadOrThrowAsync<TOut>(HttpResponseMessage response, CancellationToken ct)
    {
        // This check comes before the success check, so for a reference TOut callers receive null
        // despite the non-nullable return type.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            // 204 is valid: really no content.
            return default!;
        }

        if (!response.IsSuccessStatusCode)
        {
            ApiErrorBody? err = null;
            try
            {
                // An empty or non-JSON error body is absorbed here and the error is still thrown
                // with the generic message.
                err = await response.Content.ReadFromJsonAsync<ApiErrorBody>(JsonOpts, ct).ConfigureAwait(false);
            }
            catch
            {
                // Body wasn't JSON — fall through to the generic message.
            }

            // For example, 403 with {"title":"Forbidden"} gives the message "Forbidden", and 500
            // with no body gives "Request failed (500)".
            var message = err?.Message
                ?? err?.Detail
                ?? err?.Title
                ?? $"Request failed ({(int)response.StatusCode})";

            throw new ApiException((int)response.StatusCode, message, err?.TraceId, err);
        }

        // A body that comes with a success status is not read when no result is wanted.
        if (typeof(TOut) == typeof(ApiClient.Unit))
        {
            return default!;
        }

        var body = await response.Content.ReadFromJsonAsync<TOut>(JsonOpts, ct).ConfigureAwait(false);
        // A JSON null body deserializes to null and throws with the success status, so StatusCode
        // here can be 200.
        return body ?? throw new ApiException((int)response.StatusCode, "Server returned an empty body where a JSON object was expected");
    }

    /// <summary>
    /// This is serialized with JsonOpts, so the payload is {"eventType":...,"details":...}.
    /// </summary>
    private sealed record TamperRequest
    {
        public string EventType { get; init; } = string.Empty;
        public IReadOnlyDictionary<string, object?>? Details { get; init; }
    }
}
