using System.Text.Json;

namespace Shield.Core.Models;

/// <summary>
/// A single activity record for a child.
/// </summary>
public sealed record ActivityEvent
{
    /// <summary>
    /// Defaults keep Type and Payload non-null when those fields are absent from incoming JSON.
    /// </summary>
    public string Type { get; init; } = string.Empty;
    public DateTimeOffset OccurredAt { get; init; }
    public Guid ChildId { get; init; }
    public IReadOnlyDictionary<string, object?> Payload { get; init; } =
        new Dictionary<string, object?>();
}

/// <summary>Wire envelope for a batch of activity events.</summary>
public sealed record ActivityBatchRequest
{
    /// <summary>
    /// Omitted Events deserialize as an empty list rather than null.
    /// </summary>
    public IReadOnlyList<ActivityEvent> Events { get; init; } = Array.Empty<ActivityEvent>();
}
