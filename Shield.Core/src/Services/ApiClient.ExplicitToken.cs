using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Outcome of a policy read that must not throw: the policy, or why there is none.
/// </summary>
public abstract record PolicyResult
{
    private PolicyResult() { }

    public sealed record Applied(Policy Policy) : PolicyResult;

    /// <summary>The server answered with an error status, e.g. 401 for a token it no longer knows.</summary>
    public sealed record Refused(int StatusCode) : PolicyResult;

    /// <summary>No response arrived (network error or timeout).</summary>
    public sealed record Unreachable(string Reason) : PolicyResult;
}

public sealed partial class ApiClient
{
    /// <summary>Response type of calls that read no body.</summary>
    public readonly struct Unit;

    /// <summary>
    /// The device token of a call made with an explicit token (the uninstaller has no token store);
    /// it flows to the requests of that call only.
    /// </summary>
    private static readonly AsyncLocal<string?> ExplicitToken = new();

    /// <summary>
    /// For callers without DI or a token store: the same HTTP setup, with the base URL set through
    /// <see cref="BaseUrl"/> and the token passed to each call.
    /// </summary>
    public ApiClient(HttpClient http, ILogger<ApiClient> log)
        : this(http, null!, Options.Create(new ShieldApiOptions()), log)
    {
    }

    /// <summary>The API base; stored with exactly one trailing slash, as the options' URL is.</summary>
    public Uri BaseUrl
    {
        get => _http.BaseAddress!;
        init => _http.BaseAddress = new Uri(value.ToString().TrimEnd('/') + "/");
    }

    /// <summary>
    /// Authenticates <paramref name="deviceToken"/> against the server. With a code, the code is
    /// checked as <see cref="VerifyStopCodeAsync"/> does and its result returned; without one, an
    /// authenticated policy read gives <see cref="StopCheck.Ok"/>. Null when the server refuses the
    /// token or can't be reached.
    /// </summary>
    public async Task<StopCheck?> CheckStopAsync(
        string deviceToken, string server, string? password, string? serverPublicKey,
        CancellationToken ct, string? code = null)
    {
        ExplicitToken.Value = deviceToken;
        if (code is not null)
        {
            // VerifyStopCodeAsync reports a refused token and an unreachable server alike as Offline.
            var check = await VerifyStopCodeAsync(code, ct).ConfigureAwait(false);
            return check == StopCheck.Offline ? null : check;
        }
        try
        {
            await GetAsync<Policy>("device/policy", ct).ConfigureAwait(false);
            return StopCheck.Ok;
        }
        catch (ApiException ex) when (ex.StatusCode is 0 or 401)
        {
            _log.LogInformation("ApiClient: {Server} did not authenticate the device ({Status}: {Message})",
                server, ex.StatusCode, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads device/policy with <paramref name="deviceToken"/>; never throws for an error status or
    /// a missing response, which come back as <see cref="PolicyResult.Refused"/> and
    /// <see cref="PolicyResult.Unreachable"/>.
    /// </summary>
    public async Task<PolicyResult> GetPolicyAsync(string deviceToken, string server)
    {
        ExplicitToken.Value = deviceToken;
        try
        {
            return new PolicyResult.Applied(await FetchPolicyAsync().ConfigureAwait(false));
        }
        catch (ApiException ex) when (ex.StatusCode == 0)
        {
            return new PolicyResult.Unreachable(ex.InnerException?.Message ?? ex.Message);
        }
        catch (ApiException ex)
        {
            _log.LogInformation("ApiClient: {Server} refused the policy read ({Status})", server, ex.StatusCode);
            return new PolicyResult.Refused(ex.StatusCode);
        }
    }
}
