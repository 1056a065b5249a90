/*
 * Keeps up to 50 events newest-first behind one lock and rewrites the whole list to the data
 * folder after each Record. Clear deletes the file. Without a data folder the list lives in memory
 * only, and an unreadable file leaves it empty.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Shield.Core.Services;

/// <summary>
/// A bounded, newest-first list of recent events, mirrored to a file in the data folder and
/// loaded again when constructed.
/// </summary>
public sealed class RecentEventsStore : IRecentEventsStore
{
    private const string FileName = "recent-events.json";
    private const int Capacity = 50;

    private readonly ILogger<RecentEventsStore> _log;
    private readonly string? _path;
    private readonly object _gate = new();
    private List<RecentEvent> _events = [];

    public RecentEventsStore(ILogger<RecentEventsStore> log)
    {
        _log = log;
        var dir = ShieldDataDirectory.EnsureSecure(log);
        _path = dir is null ? null : Path.Combine(dir, FileName);
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            _events = JsonSerializer.Deserialize<List<RecentEvent>>(File.ReadAllBytes(_path)) ?? [];
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RecentEventsStore: failed to read {Path}", _path);
        }
    }

    /// <summary>
    /// A snapshot copy is returned, so callers can enumerate it while Record changes the list.
    /// </summary>
    public IReadOnlyList<RecentEvent> Recent { get { lock (_gate) { return _events.ToArray(); } } }

    public void Record(string eventType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        lock (_gate)
        {
            _events.Insert(0, new RecentEvent(eventType, DateTimeOffset.UtcNow));
            // With 51 entries after the insert, RemoveRange(50, 1) drops the oldest. A loaded file
            // longer than 50 entries is trimmed only on the next Record.
            if (_events.Count > Capacity) _events.RemoveRange(Capacity, _events.Count - Capacity);
            if (_path is null) return;
            try
            {
                // Writing inside the lock keeps concurrent Records from writing the file out of
                // order.
                File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(_events));
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RecentEventsStore: failed to persist the events");
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _events.Clear();
            // File.Delete does nothing for a file that does not exist.
            if (_path is not null) File.Delete(_path);
        }
    }
}
