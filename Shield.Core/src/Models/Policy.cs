using System.Text.Json.Serialization;

namespace Shield.Core.Models;

/// <summary>The heartbeat's <c>policy</c> object is this shape.</summary>
public sealed record Policy
{
    /// <summary>
    /// Guid fields left out of the JSON deserialize as Guid.Empty, not null.
    /// </summary>
    [JsonPropertyName("childId")] public Guid ChildId { get; init; }
    [JsonPropertyName("filterLevel")] public string FilterLevel { get; init; } = string.Empty;
    [JsonPropertyName("adultContentBlock")] public bool AdultContentBlock { get; init; }
    [JsonPropertyName("safeSearchEnabled")] public bool SafeSearchEnabled { get; init; }
    /// <summary>
    /// These lists default to empty arrays so callers can enumerate without null checks when the
    /// server omits them.
    /// </summary>
    [JsonPropertyName("categoriesBlocked")] public IReadOnlyList<string> CategoriesBlocked { get; init; } = Array.Empty<string>();
    [JsonPropertyName("customAllowlist")] public IReadOnlyList<string> CustomAllowlist { get; init; } = Array.Empty<string>();
    [JsonPropertyName("customBlocklist")] public IReadOnlyList<string> CustomBlocklist { get; init; } = Array.Empty<string>();

    /// <summary>True when the parent has turned internet off — manually (forever), for a time window, or by a routine.</summary>
    [JsonPropertyName("internetPaused")] public bool InternetPaused { get; init; }

    /// <summary>When the current pause (if any) is scheduled to end; null forever or unpaused.</summary>
    [JsonPropertyName("pausedUntil")] public DateTimeOffset? PausedUntil { get; init; }

    /// <summary>
    /// True when the internet is off <i>right now</i> — a manual pause or an active
    /// routine/focus block. <see cref="IsPaused(Policy?)"/>
    /// also treats <see cref="InternetPaused"/> as paused.
    /// </summary>
    [JsonPropertyName("pausedNow")] public bool PausedNow { get; init; }

    /// <summary>Why the internet is off: "PARENT", "BEDTIME", or "ROUTINE" (gaming / focus).</summary>
    [JsonPropertyName("pausedReason")] public string? PausedReason { get; init; }

    /// <summary>The routine's name when paused by one, e.g. "Gaming"; null otherwise.</summary>
    [JsonPropertyName("pausedRoutine")] public string? PausedRoutine { get; init; }

    /// <summary>"Is the internet off right now?" — true when <see cref="PausedNow"/> or <see cref="InternetPaused"/> is set. Null-safe.</summary>
    public static bool IsPaused(Policy? p) => p is { PausedNow: true } or { InternetPaused: true };

    /// <summary>A human label for the policy row / Home card: "Allowed" / "Paused by a parent" / "Paused for bedtime" / "Paused for 'Gaming'" / "Paused for a routine" / "Paused". Null-safe.</summary>
    public static string PauseDescription(Policy? p) => !IsPaused(p) ? "Allowed" : p!.PausedReason switch
    {
        "PARENT" => "Paused by a parent",
        "BEDTIME" => "Paused for bedtime",
        "ROUTINE" => string.IsNullOrWhiteSpace(p!.PausedRoutine) ? "Paused for a routine" : $"Paused for “{p!.PausedRoutine}”",
        null => p!.PausedNow ? "Paused" : "Paused by a parent",
        _ => "Paused",
    };
    /// <summary>
    /// Kept as raw strings; parsing and validating the times is left to whoever reads them.
    /// </summary>
    [JsonPropertyName("bedtimeStart")] public string? BedtimeStart { get; init; }
    [JsonPropertyName("bedtimeEnd")] public string? BedtimeEnd { get; init; }
    /// <summary>
    /// Defaults to an empty list when absent, so a missing field means no bedtime days rather than
    /// null.
    /// </summary>
    [JsonPropertyName("bedtimeDays")] public IReadOnlyList<int> BedtimeDays { get; init; } = Array.Empty<int>();
    [JsonPropertyName("bedtimeEnabled")] public bool BedtimeEnabled { get; init; }
    /// <summary>
    /// Null means no daily limit was sent; zero is a distinct, explicit value.
    /// </summary>
    [JsonPropertyName("dailyScreenTimeMinutes")] public int? DailyScreenTimeMinutes { get; init; }
    [JsonPropertyName("contentSafetyMonitoringEnabled")] public bool ContentSafetyMonitoringEnabled { get; init; }

    /// <summary>Whether tamper protection is active. Defaults to true if the field is absent.</summary>
    [JsonPropertyName("tamperProtectionEnabled")] public bool TamperProtectionEnabled { get; init; } = true;

    /// <summary>True while the server still has an endpoint for this device; absent means false.</summary>
    [JsonPropertyName("deviceLive")] public bool DeviceLive { get; init; }

    /// <summary>
    /// A missing field leaves DateTimeOffset.MinValue, so comparing against it treats an undated
    /// policy as oldest.
    /// </summary>
    [JsonPropertyName("updatedAt")] public DateTimeOffset UpdatedAt { get; init; }
}
