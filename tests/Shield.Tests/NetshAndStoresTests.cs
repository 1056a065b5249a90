/*
 * Exercises the netsh-backed DNS rewriter and the on-disk stores end to end, against the adapter
 * state file that DataFolderTest points netsh at through SHIELD_NETSH_STATE and the data folder it
 * empties around each test. The rewriter test runs one ordered cycle of capture, apply, verify,
 * outside change, verify again and restore, so each step relies on the state the step before left
 * behind. The store tests write with one instance and read back with a fresh one, so only what
 * reached disk can pass.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Models;
using Shield.Core.Network;
using Shield.Core.Services;

namespace Shield.Tests;

public class NetshAndStoresTests : DataFolderTest
{
    [Fact]
    public async Task Rewriter_captures_applies_verifies_and_restores_through_netsh()
    {
        // Ethernet is on DHCP, Wi-Fi has two static servers, and the vEthernet adapter is one the
        // capture must leave out, so the snapshot holds two entries in input order.
        WriteAdapters(
            ("Ethernet", true, [], ["192.168.1.1"]),
            ("Wi-Fi", false, ["9.9.9.9", "1.1.1.1"], []),
            ("vEthernet (Default Switch)", false, ["172.20.0.1"], []));
        var rewriter = new NetshDnsRewriter(
            new NetshProcessRunner(NullLogger<NetshProcessRunner>.Instance), NullLogger<NetshDnsRewriter>.Instance);
        // Taken before any change so the final restore can be compared with it; Adapters() maps a
        // DHCP adapter to "dhcp" and a static one to its comma-joined list.
        var before = Adapters();

        var snapshot = await rewriter.CaptureCurrentAsync(CancellationToken.None);
        Assert.Equal(["Ethernet", "Wi-Fi"], snapshot.Select(a => a.AdapterName));
        Assert.True(snapshot[0].WasAutomatic);
        Assert.Equal(["9.9.9.9", "1.1.1.1"], snapshot[1].OriginalIpv4Servers);

        // Ethernet was on DHCP, yet after the apply its static list reads exactly the loopback
        // address.
        await rewriter.ApplyAsync(DnsBaseline.LoopbackIpv4, null, CancellationToken.None);
        Assert.Equal("127.0.0.1", Adapters()["Ethernet"]);
        Assert.True(await rewriter.VerifyAppliedAsync(DnsBaseline.LoopbackIpv4, CancellationToken.None));

        // Someone puts Wi-Fi back to DHCP behind Shield's back.
        await new NetshProcessRunner(NullLogger<NetshProcessRunner>.Instance).RunAsync(
            "netsh.exe", "interface ipv4 set dnsservers name=\"Wi-Fi\" source=dhcp", CancellationToken.None);
        // Verification must fail once any single captured adapter no longer holds loopback, not
        // only when all of them have drifted.
        Assert.False(await rewriter.VerifyAppliedAsync(DnsBaseline.LoopbackIpv4, CancellationToken.None));

        await rewriter.RestoreAsync(snapshot, CancellationToken.None);
        Assert.Equal(before, Adapters());

        // A netsh whose show fails has checked nothing: not verified, no empty baseline, no apply.
        File.WriteAllText(NetshState, "");
        Assert.False(await rewriter.VerifyAppliedAsync(DnsBaseline.LoopbackIpv4, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rewriter.CaptureCurrentAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => rewriter.ApplyAsync(DnsBaseline.LoopbackIpv4, null, CancellationToken.None));
    }

    [Fact]
    public void Stores_persist_across_instances_and_treat_an_unreadable_file_as_absent()
    {
        var id = Guid.NewGuid();
        new TokenStore(NullLogger<TokenStore>.Instance).SetDeviceToken("token-1", id, "doh.test", "Sam");
        // Positional fields are name, an empty string, IPv4 servers, IPv6 servers and
        // WasAutomatic.
        AdapterDnsState[] snapshot = [new("Ethernet", "", ["9.9.9.9"], [], false)];
        new DnsSnapshotStore(NullLogger<DnsSnapshotStore>.Instance).Save(snapshot);

        // A new instance has to load the token, the device id and the child name from disk, since
        // the writing instance is gone.
        var tokens = new TokenStore(NullLogger<TokenStore>.Instance);
        Assert.Equal(("token-1", id, "Sam"), (tokens.AccessToken, tokens.DeviceId, tokens.ChildName));
        var loaded = new DnsSnapshotStore(NullLogger<DnsSnapshotStore>.Instance).Load()!;
        Assert.Equal(("Ethernet", false), (loaded[0].AdapterName, loaded[0].WasAutomatic));
        Assert.Equal(["9.9.9.9"], loaded[0].OriginalIpv4Servers);

        // Both files are overwritten with contents neither store can read.
        File.WriteAllBytes(DataFile("device.dat"), new byte[64]);
        File.WriteAllBytes(DataFile("dns-snapshot.json"), new byte[64]);
        Assert.Null(new TokenStore(NullLogger<TokenStore>.Instance).Load());
        // The token store's Load also deletes the unreadable file, so a later start finds nothing
        // rather than the same bad data.
        Assert.False(File.Exists(DataFile("device.dat")));
        Assert.Null(new DnsSnapshotStore(NullLogger<DnsSnapshotStore>.Instance).Load());
    }

    [Fact]
    public void Policy_and_recent_events_are_reloaded_by_a_new_instance()
    {
        var policies = new PolicyStore(NullLogger<PolicyStore>.Instance);
        Policy? changed = null;
        // The handler records the policy passed with the event, so the assert checks that Set
        // raises PolicyChanged with the new value.
        policies.PolicyChanged += (_, p) => changed = p;
        policies.Set(new Policy { FilterLevel = "STRICT" });
        Assert.Equal("STRICT", changed?.FilterLevel);
        var events = new RecentEventsStore(NullLogger<RecentEventsStore>.Instance);
        // Sixty events go in; the reloaded store keeps fifty, newest first, so E59 leads, E10 is
        // last and E0 through E9 are dropped.
        for (var i = 0; i < 60; i++) events.Record($"E{i}");

        var reloaded = new PolicyStore(NullLogger<PolicyStore>.Instance);
        Assert.Equal("STRICT", reloaded.Current?.FilterLevel);
        Assert.NotNull(reloaded.LastUpdated);
        var recent = new RecentEventsStore(NullLogger<RecentEventsStore>.Instance).Recent;
        Assert.Equal(50, recent.Count);
        Assert.Equal(("E59", "E10"), (recent[0].Type, recent[^1].Type));

        // Clear removes the stored policy from disk, not only from this instance, so a fresh
        // store's Current is null.
        reloaded.Clear();
        Assert.Null(new PolicyStore(NullLogger<PolicyStore>.Instance).Current);
    }
}
