/*
 * Holds the heartbeat body that System.Text.Json writes under camelCase keys; every field is
 * nullable, so each can be left unset.
 */
using System.Text.Json.Serialization;

namespace Shield.Core.Models;

/// <summary>Body for POST /api/v1/heartbeat.</summary>
public sealed record HeartbeatRequest
{
    [JsonPropertyName("appVersion")] public string? AppVersion { get; init; }
    [JsonPropertyName("batteryPct")] public int? BatteryPct { get; init; }
    [JsonPropertyName("networkType")] public string? NetworkType { get; init; }
}
