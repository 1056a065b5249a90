namespace Shield.Core.Services;

/// <summary>
/// Read-only "what the resolver just decided" feed, surfaced to the tray
/// through the IPC response's recent-events list.
/// </summary>
public interface IRecentEventsStore
{
    /// <summary>
    /// Snapshot of the most-recent events newest-first. Length capped at
    /// the underlying buffer size. Returns an empty list when no
    /// decision has been observed yet.
    /// </summary>
    IReadOnlyList<RecentEvent> Recent { get; }

    /// <summary>
    /// Append an event of the given type.
    /// </summary>
    void Record(string eventType);

    /// <summary>Test/recovery hook — drop all entries.</summary>
    void Clear();
}
