using Shield.Core.Models;

namespace Shield.Core.Network;

/// <summary>
/// The pure, testable half of DNS-capture hygiene.
///
/// A DNS snapshot taken while the adapters already point at our loopback
/// listener records a loopback resolver, and restoring it would write a dead
/// address back. This recognises such a capture and recovers from it.
/// </summary>
public static class DnsBaseline
{
    public const string LoopbackIpv4 = "127.0.0.1";
    public const string LoopbackIpv6 = "::1";

    /// <summary>A capture taken with the forwarder already running.</summary>
    public static bool SeesLoopback(IEnumerable<AdapterDnsState> capture) =>
        capture.Any(a =>
            a.OriginalIpv4Servers.Contains(LoopbackIpv4) ||
            a.OriginalIpv6Servers.Contains(LoopbackIpv6));

    /// <summary>
    /// Strip loopback entries out of an already-poisoned capture, recovering
    /// to automatic (DHCP-supplied) resolution on an adapter whose only lost
    /// entries were loopback — which is what it would have had.
    ///
    /// Genuine user-configured static DNS is never touched: only entries that
    /// equal our own listener addresses are removed. An adapter recovered to
    /// an empty static list becomes <c>WasAutomatic</c> rather than being
    /// restored to "no DNS at all".
    /// </summary>
    public static IReadOnlyList<AdapterDnsState> Recover(IReadOnlyList<AdapterDnsState> capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // Each adapter is judged on its own; the result keeps input order and length, and
        // untouched adapters are the same instances.
        return capture.Select(a =>
        {
            var v4 = a.OriginalIpv4Servers.Where(s => s != LoopbackIpv4).ToArray();
            var v6 = a.OriginalIpv6Servers.Where(s => s != LoopbackIpv6).ToArray();

            // Equal lengths on both lists mean no loopback entry was removed.
            if (v4.Length == a.OriginalIpv4Servers.Length &&
                v6.Length == a.OriginalIpv6Servers.Length)
            {
                return a; // not poisoned — nothing to do
            }

            // Loopback was the only thing there: the adapter was DHCP-fed, and
            // automatic is the correct state to give back.
            var wasAutomatic = a.WasAutomatic || (v4.Length == 0 && v6.Length == 0);

            return a with
            {
                OriginalIpv4Servers = v4,
                OriginalIpv6Servers = v6,
                WasAutomatic = wasAutomatic,
            };
        }).ToArray();
    }
}
