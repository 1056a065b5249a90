namespace Shield.Core.Services;

/// <summary>One entry of the recent-events feed: what happened and when.</summary>
public sealed record RecentEvent(string Type, DateTimeOffset OccurredAt);
