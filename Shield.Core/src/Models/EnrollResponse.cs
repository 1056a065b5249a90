/*
 * Holds the enrollment result read from JSON by System.Text.Json, with each property bound to its
 * camelCase key through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Shield.Core.Models;

/// <summary>
/// Response from POST /api/v1/devices/enroll.
/// </summary>
public sealed record EnrollResponse
{
    /// <summary>
    /// When a key is absent, string properties stay empty rather than null and Guid properties stay
    /// Guid.Empty.
    /// </summary>
    [JsonPropertyName("deviceToken")] public string DeviceToken { get; init; } = string.Empty;
    [JsonPropertyName("deviceId")] public Guid DeviceId { get; init; }
    [JsonPropertyName("childId")] public Guid ChildId { get; init; }
    [JsonPropertyName("childName")] public string ChildName { get; init; } = string.Empty;
    [JsonPropertyName("tenantId")] public Guid TenantId { get; init; }
    [JsonPropertyName("dohHostname")] public string DohHostname { get; init; } = string.Empty;
}
