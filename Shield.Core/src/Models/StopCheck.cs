namespace Shield.Core.Models;

/// <summary>
/// Result of verifying a stop-delay code against the server.
/// </summary>
public enum StopCheck
{
    /// <summary>Code matched and was consumed. Caller may proceed with the destructive action.</summary>
    Ok,

    /// <summary>Code is not valid (expired or already consumed). Caller must refuse.</summary>
    Invalid,

    /// <summary>Code did not match. Caller must refuse.</summary>
    Incorrect,

    /// <summary>Per-device verify rate limit tripped (HTTP 429). Caller should back off.</summary>
    RateLimited,

    /// <summary>Transport / 5xx / non-JSON reply. Caller must fail-closed.</summary>
    Offline,
}
