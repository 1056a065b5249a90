using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Persists the original (pre-Shield) per-adapter DNS configuration to a
/// DPAPI-protected file. Mandatory safety net: the first time protection is
/// applied we MUST capture every active adapter's DNS configuration and
/// persist it BEFORE changing anything, so removal restores the user's exact
/// original settings — not DHCP defaults or guesses.
///
/// Stays in plain .NET and reads/writes one JSON file.
/// Windows-only because DPAPI is a Windows API.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DnsSnapshotStore : IDnsSnapshotStore
{
    private const string FileName = "dns-snapshot.json";

    private readonly ILogger<DnsSnapshotStore> _log;
    private readonly string? _path;

    public DnsSnapshotStore(ILogger<DnsSnapshotStore> log)
    {
        _log = log;
        var dir = ShieldDataDirectory.EnsureSecure(log);
        // If the secure directory cannot be set up, the path is null: nothing is persisted,
        // HasSnapshot is false, and Load returns null.
        _path = dir is null ? null : Path.Combine(dir, FileName);
    }

    public bool HasSnapshot => _path is not null && File.Exists(_path);

    public IReadOnlyList<AdapterDnsState>? Load()
    {
        if (_path is null || !File.Exists(_path))
        {
            return null;
        }

        try
        {
            var wrapped = File.ReadAllBytes(_path);
            // DPAPI LocalMachine scope.
            var plain = ProtectedData.Unprotect(wrapped, optionalEntropy: null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<AdapterDnsState[]>(plain);
        }
        catch (CryptographicException ex)
        {
            // Decryption fails if the file was written elsewhere or the DPAPI
            // master key was rotated. Treat as absent and let the caller
            // safety-net-capture again on next Start.
            _log.LogError(ex, "DnsSnapshotStore: DPAPI unwrap failed — deleting snapshot");
            // An unreadable snapshot is deleted so that HasSnapshot turns false and a fresh
            // capture can take its place.
            TryDelete();
            return null;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "DnsSnapshotStore: failed to read {Path}", _path);
            // Other read or parse errors keep the file in place, so a passing I/O error does not
            // throw away the only record of the original settings.
            return null;
        }
    }

    public void Save(IReadOnlyList<AdapterDnsState> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_path is null)
        {
            _log.LogWarning("DnsSnapshotStore: no secure path available -- snapshot NOT persisted to disk this session");
            return;
        }
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(snapshot);
            var wrapped = ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.LocalMachine);
            // WriteAllBytes replaces any earlier snapshot in full; calling Save again overwrites
            // the original capture.
            File.WriteAllBytes(_path, wrapped);
            _log.LogInformation(
                "DnsSnapshotStore: saved {Count} adapter states ({Bytes} bytes encrypted)",
                snapshot.Count, wrapped.Length);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers cannot tell from this method whether the
            // snapshot reached disk.
            _log.LogError(ex, "DnsSnapshotStore: failed to persist snapshot");
        }
    }

    public void Clear() => TryDelete();

    private void TryDelete()
    {
        if (_path is null)
        {
            return;
        }
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DnsSnapshotStore: failed to delete snapshot file");
        }
    }
}
