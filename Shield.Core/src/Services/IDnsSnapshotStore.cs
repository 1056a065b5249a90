using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// Pre-apply + shutdown-time DPAPI snapshot of every adapter's DNS config.
/// Filled from <see cref="Network.IDnsRewriter.CaptureCurrentAsync"/> through
/// this store BEFORE netsh mutates anything; loaded back on next startup
/// (crash recovery) and on clean shutdown so every adapter can be returned
/// to its original setting.
///
/// Snapshot file lives at
/// <c>%ProgramData%\Shield\dns-restore.json</c>. ACLs copy the
/// access-tokens.dat model: LocalSystem + Administrators only. A restart
/// without the Service running must still find a valid snapshot to
/// recover from, which is why we DPAPI-protect with
/// <see cref="System.Security.Cryptography.DataProtectionScope.LocalMachine"/>
/// — the only scope that survives profile rollovers.
/// </summary>
public interface IDnsSnapshotStore
{
    /// <summary>True if a non-empty snapshot is on disk and unprotects cleanly under LocalMachine scope.</summary>
    bool HasSnapshot { get; }

    /// <summary>
    /// Returns the persisted snapshot, re-read from disk on every call so
    /// a partial write in a prior process did not strand us on a stale
    /// in-memory copy. Returns an empty list if no snapshot exists OR
    /// the DPAPI unprotect fails (chassis swap / user SID rollover) —
    /// the caller treats both cases the same: nothing to restore.
    /// </summary>
    IReadOnlyList<AdapterDnsState> Load();

    /// <summary>
    /// DPAPI-protect and persist. Overwrites any earlier snapshot — callers
    /// are expected to ensure no un-restored snapshot already exists before
    /// overwriting, otherwise the true pre-Shield state is lost.
    /// </summary>
    void Save(IReadOnlyList<AdapterDnsState> snapshot);

    /// <summary>Delete the snapshot file. Idempotent — no-op when none exists.</summary>
    void Clear();
}
