namespace Shield.Core.Network;

/// <summary>
/// Seam for the netsh-driven DNS adapter rewrite used in layer 3 of the
/// DNS-bypass protection pipeline.
///
/// Shield's resolver needs 127.0.0.1 / ::1 on every active IPv4 + IPv6
/// adapter so the stub picks it as the device default DNS. But if the
/// child re-runs <c>netsh interface ip set dns name="Wi-Fi" dhcp</c> the
/// stub would lose the default and silently fall back to gateway DNS.
/// Defender App Control (WDAC) blocks <c>netsh.exe</c> for standard
/// accounts, narrowing the practical exploit surface, but admin accounts
/// can still trigger it — so this component stays in the defence stack.
///
/// Capture-then-apply pattern:
///   <list type="bullet">
///     <item>Capture: query every Up, non-loopback adapter's current DNS servers over
///     WMI / Win32 API (no netsh) so we never tip off the adapter watcher.</item>
///     <item>Apply: persist the snapshot FIRST, then issue
///     <c>netsh interface ipv4 set dns name="X" static 127.0.0.1 primary</c>
///     and <c>… add dns name="X" address=127.0.0.1 index=2</c>. The IPv6 pair
///     remains off because Shield's resolver bridge is IPv4 upstream only;
///     registering ::1 would make Windows wait on a dead resolver for every
///     dual-stack DNS lookup.</item>
///     <item>Verify every directly-affected adapter back to
///     127.0.0.1 and queue a follow-up repair for any adapter that no longer
///     matches the snapshot Shield captured while lazy-guarding.</item>
///     <item>Restore: replays the snapshot in reverse. Each adapter is
///     restored with <c>dhcp</c> when its prior primary was empty / loopback,
///     or <c>static &lt;ip&gt;</c> + <c>add … index=2</c> for each preserved
///     server otherwise. Same WMI-then-netsh path so a partial snapshot is
///     never leaked.</item>
///   </list>
/// </summary>
public interface IDnsRewriter
{
    /// <summary>
    /// Query every active, non-loopback network adapter for its current
    /// primary IPv4 / IPv6 DNS setting. Returns one
    /// <see cref="Models.AdapterDnsState"/> per adapter. Pure read — never
    /// invokes netsh, so the adapter watcher does NOT fire as a side effect.
    /// </summary>
    /// <param name="ct">Cooperative cancellation.</param>
    Task<IReadOnlyList<Models.AdapterDnsState>> CaptureCurrentAsync(CancellationToken ct);

    /// <summary>
    /// Force every <see cref="Models.AdapterKind.Hardware"/> adapter back
    /// to the supplied resolver addresses. Called only after a prior
    /// snapshot has been persisted (see
    /// <see cref="Services.IDnsSnapshotStore"/>) so an ungraceful exit
    /// in the middle of a netsh invocation can always be recovered from
    /// by the next startup branch.
    ///
    /// IPv6 (::1) is NOT wired currently — the DNS stub bridge in
    /// LocalDnsStub.cs is IPv4-only; binding ::1:53 left a half-wired
    /// resolver that hung any dual-stack lookup. The IPv6 parameter is
    /// kept in the signature so re-enabling can be done in one pass once
    /// the bridge understands AAAA bridging.
    /// </summary>
    /// <param name="shieldResolverIpv4">Loopback ('127.0.0.1') pointer Shield's local DNS stub binds to.</param>
    /// <param name="shieldResolverIpv6">Retained but unused while IPv6 is disabled.</param>
    /// <param name="ct">Cooperative cancellation.</param>
    Task ApplyAsync(string shieldResolverIpv4, string shieldResolverIpv6, CancellationToken ct);

    /// <summary>
    /// Check that every adapter Shield applied to is still pointing at
    /// the Shield resolver. Cheap read — safe to call each hour
    /// from the apply-timer. Returns true when everything still matches;
    /// returns false the instant any adapter's primary diverges, which
    /// is the caller's cue to reinstate within the next pass.
    /// </summary>
    /// <param name="shieldResolverIpv4">Expected IPv4 loopback (127.0.0.1).</param>
    /// <param name="ct">Cooperative cancellation.</param>
    Task<bool> VerifyAppliedAsync(string shieldResolverIpv4, CancellationToken ct);

    /// <summary>
    /// Best-effort restore. Called from the ProtectionDisabled path AFTER
    /// the lock window has elapsed. Errors are swallowed per-adapter —
    /// a partially-restored snapshot is still strictly safer than one
    /// that pretends everything restored when it didn't.
    /// </summary>
    /// <param name="snapshot">Snapshot previously captured by <see cref="CaptureCurrentAsync"/>.</param>
    /// <param name="ct">Cooperative cancellation.</param>
    Task RestoreAsync(IReadOnlyList<Models.AdapterDnsState> snapshot, CancellationToken ct);
}
