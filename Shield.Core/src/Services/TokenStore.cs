/*
 * Keeps one device identity record in memory and in a file encrypted with Windows DPAPI at machine
 * scope. Every read goes through Current, which returns the cached record or else reads and
 * decrypts the file, caching what it finds. Writes replace the cache first, then serialize the
 * record to JSON, encrypt it and overwrite the file. Without a data directory path, only the cache
 * is kept. The update methods change a field of an existing record and do nothing when there is
 * none.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Shield.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class TokenStore : ITokenStore
{
    private readonly ILogger<TokenStore> _log;
    private readonly string? _path;
    private DeviceEnvelope? _cached;
    private readonly object _gate = new();

    public TokenStore(ILogger<TokenStore> log)
    {
        _log = log;
        var dir = ShieldDataDirectory.EnsureSecure(log);
        // A null directory leaves _path null, so identities set this session live only in the
        // cache.
        _path = dir is null ? null : Path.Combine(dir, "device.dat");
    }

    /// <summary>
    /// While nothing is cached, each of these properties triggers its own file existence check,
    /// read and decrypt.
    /// </summary>
    public string? AccessToken => Current?.DeviceToken;
    public bool IsEnrolled => Current is not null;
    public Guid? DeviceId => Current?.DeviceId;
    public string? DohHostname => Current?.DohHostname;
    public string? ChildName => Current?.ChildName;

    public void SetDeviceToken(string deviceToken, Guid deviceId, string dohHostname, string? childName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        Write(new DeviceEnvelope(deviceToken, deviceId, dohHostname, childName));
    }

    public void UpdateDeviceToken(string deviceToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        // Current may load the record from disk; the copy keeps its id, hostname and child name.
        var env = Current;
        if (env is null)
        {
            // No enrolled device to update — do NOT invent one.
            return;
        }
        Write(env with { DeviceToken = deviceToken });
    }

    public void UpdateDohHostname(string dohHostname)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dohHostname);
        var env = Current;
        if (env is null)
        {
            return;
        }
        Write(env with { DohHostname = dohHostname });
    }

    /// <summary>The stored identity, or null when this machine holds none.</summary>
    public DeviceEnvelope? Load() => Current;

    public void Clear()
    {
        lock (_gate) { _cached = null; }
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
            _log.LogWarning(ex, "TokenStore: failed to delete device.dat");
        }
    }

    private DeviceEnvelope? Current
    {
        get
        {
            // Only the cache check is locked, so concurrent callers may each read the file and
            // store equal records.
            lock (_gate)
            {
                if (_cached is not null)
                {
                    return _cached;
                }
            }
            return ReadEnvelope();
        }
    }

    private void Write(DeviceEnvelope envelope)
    {
        // The cache is set before persisting, so if the file write throws, this process still sees
        // the new record.
        lock (_gate) { _cached = envelope; }

        if (_path is null)
        {
            // Keep the process-local cache but don't persist.
            _log.LogWarning("TokenStore: no secure path available -- device identity NOT persisted to disk this session");
            return;
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(envelope);
        // LocalMachine scope: decryptable on this machine, not tied to one user account.
        var wrapped = ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(_path, wrapped);
        _log.LogInformation("TokenStore: device identity persisted ({Bytes} bytes encrypted)", wrapped.Length);
    }

    private DeviceEnvelope? ReadEnvelope()
    {
        if (_path is null || !File.Exists(_path))
        {
            return null;
        }
        try
        {
            var wrapped = File.ReadAllBytes(_path);
            // The null entropy and machine scope must match those used in Write, or unwrapping
            // fails.
            var json = ProtectedData.Unprotect(wrapped, null, DataProtectionScope.LocalMachine);
            var env = JsonSerializer.Deserialize<DeviceEnvelope>(json);
            lock (_gate) { _cached = env; }
            return env;
        }
        catch (CryptographicException ex)
        {
            // A file that cannot be decrypted here is deleted, so later reads report the device as
            // not enrolled.
            _log.LogError(ex, "TokenStore: DPAPI unwrap failed — clearing device file");
            try { File.Delete(_path); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            // Other failures, such as I/O or JSON errors, keep the file, and the next read tries
            // again.
            _log.LogError(ex, "TokenStore: failed to read device.dat");
            return null;
        }
    }

    public sealed record DeviceEnvelope(
        string DeviceToken,
        Guid DeviceId,
        string DohHostname,
        string? ChildName = null);
}
