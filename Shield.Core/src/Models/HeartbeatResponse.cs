using System.Text.Json.Serialization;

namespace Shield.Core.Models;

/// <summary>
/// Response from POST /api/v1/heartbeat.
/// </summary>
public sealed record HeartbeatResponse
{
    /// <summary>
    /// Null when the server sends nothing, which callers must tell apart from a new hostname.
    /// </summary>
    [JsonPropertyName("dohHostname")] public string? DohHostname { get; init; }

    /// <summary>The server's current wall-clock, used to quantify how rolled-back a system clock is.</summary>
    [JsonPropertyName("serverNowEpochMillis")] public long? ServerNowEpochMillis { get; init; }

    /// <summary>The family timezone, e.g. "Asia/Kolkata", for DST transition reconciliation.</summary>
    [JsonPropertyName("familyTimezone")] public string? FamilyTimezone { get; init; }
}
