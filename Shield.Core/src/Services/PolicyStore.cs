using System.Text.Json;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Keeps the most recently fetched policy in memory and as JSON in the data folder, so the last
/// policy is known again after a restart. Current is null until a policy exists.
/// </summary>
public sealed class PolicyStore : IPolicyStore
{
    private const string FileName = "policy.json";

    private readonly ILogger<PolicyStore> _log;
    private readonly string? _path;
    private readonly object _gate = new();
    private Policy? _current;
    private DateTimeOffset? _lastUpdated;

    public PolicyStore(ILogger<PolicyStore> log)
    {
        _log = log;
        var dir = ShieldDataDirectory.EnsureSecure(log);
        _path = dir is null ? null : Path.Combine(dir, FileName);
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            _current = JsonSerializer.Deserialize<Policy>(File.ReadAllBytes(_path));
            // The file is written on every Set, so its time is when the policy was last updated.
            _lastUpdated = File.GetLastWriteTimeUtc(_path);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "PolicyStore: failed to read {Path}", _path);
        }
    }

    public Policy? Current { get { lock (_gate) { return _current; } } }

    public DateTimeOffset? LastUpdated { get { lock (_gate) { return _lastUpdated; } } }

    public event EventHandler<Policy>? PolicyChanged;

    public void Set(Policy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        lock (_gate)
        {
            _current = policy;
            _lastUpdated = DateTimeOffset.UtcNow;
            if (_path is not null)
            {
                try
                {
                    File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(policy));
                }
                catch (Exception ex)
                {
                    // The in-memory copy still holds the new policy.
                    _log.LogError(ex, "PolicyStore: failed to persist the policy");
                }
            }
        }
        PolicyChanged?.Invoke(this, policy);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _current = null;
            _lastUpdated = null;
            // File.Delete does nothing for a file that does not exist.
            if (_path is not null) File.Delete(_path);
        }
    }
}
