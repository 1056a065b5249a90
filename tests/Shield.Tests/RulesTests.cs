/*
 * Unit tests for the pure helpers: DNS baseline recovery, parsing of netsh show output, adapter
 * exclusion, DNS query-name parsing, bootstrap host matching, pause text and stop messages. Every
 * input is built in memory, and none of these tests reads the data folder or runs netsh. The
 * Adapter helper fills the second record field with an empty string and defaults IPv6 to an empty
 * list and WasAutomatic to false.
 */
using Shield.Core.Models;
using Shield.Core.Network;

namespace Shield.Tests;

public class RulesTests
{
    private static AdapterDnsState Adapter(string name, string[] v4, string[]? v6 = null, bool automatic = false) =>
        new(name, "", v4, v6 ?? [], automatic);

    [Fact]
    public void DnsBaseline_recovers_only_loopback_entries()
    {
        var clean = Adapter("Wi-Fi", ["9.9.9.9"]);
        // Ethernet holds only loopback, Lab mixes loopback with a real IPv4 server plus an IPv6
        // loopback, and Wi-Fi holds none.
        var capture = new[] { Adapter("Ethernet", ["127.0.0.1"]), Adapter("Lab", ["127.0.0.1", "10.1.1.1"], ["::1"]), clean };

        Assert.True(DnsBaseline.SeesLoopback(capture));
        Assert.False(DnsBaseline.SeesLoopback([clean]));
        var recovered = DnsBaseline.Recover(capture);
        // Loopback was all there was: back to DHCP.
        Assert.True(recovered[0].WasAutomatic);
        Assert.Empty(recovered[0].OriginalIpv4Servers);
        // A real static server stays, and the adapter stays static.
        Assert.Equal(["10.1.1.1"], recovered[1].OriginalIpv4Servers);
        Assert.Empty(recovered[1].OriginalIpv6Servers);
        Assert.False(recovered[1].WasAutomatic);
        // An adapter with no loopback entry comes back as the very same instance, not a rebuilt
        // copy.
        Assert.Same(clean, recovered[2]);
    }

    [Fact]
    public void ParseShowOutput_reads_netsh_blocks()
    {
        // Lines are joined with CRLF; the Ethernet block has a continuation line carrying a second
        // server, and the Wi-Fi block reads "None".
        var output = string.Join("\r\n",
            "",
            "Configuration for interface \"Ethernet\"",
            "    DNS servers configured through DHCP:  192.168.1.1",
            "                                          2001:db8::1",
            "    Register with which suffix:           Primary only",
            "",
            "Configuration for interface \"Wi-Fi\"",
            "    Statically Configured DNS Servers:    None",
            "    Register with which suffix:           Primary only",
            "");
        var map = NetshDnsRewriter.ParseShowOutput(new ProcessResult(0, output, ""));

        Assert.Equal(2, map.Count);
        // Keys match case-insensitively, so "ethernet" finds the Ethernet block; the continuation
        // line adds its address to the same adapter.
        Assert.True(map["ethernet"].IsDhcp);
        Assert.Equal(["192.168.1.1", "2001:db8::1"], map["Ethernet"].Servers);
        Assert.False(map["Wi-Fi"].IsDhcp);
        // "None" yields an empty list rather than a server named "None".
        Assert.Empty(map["Wi-Fi"].Servers);
        // A run that failed to start gives an empty map instead of throwing.
        Assert.Empty(NetshDnsRewriter.ParseShowOutput(new ProcessResult(-1, "", "failed to start")));
    }

    [Fact]
    public void IsExcluded_skips_virtual_adapters_only()
    {
        Assert.True(NetshDnsRewriter.IsExcluded("vEthernet (Default Switch)"));
        Assert.False(NetshDnsRewriter.IsExcluded("Ethernet"));
        Assert.False(NetshDnsRewriter.IsExcluded("Wi-Fi"));
    }

    [Fact]
    public void ParseQName_reads_plain_names_and_rejects_pointers_and_truncation()
    {
        // A 12-byte DNS header whose question count (bytes 4 and 5) is 1, followed by a name as
        // length-prefixed labels ending in a zero byte.
        byte[] header = [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0];
        byte[] name = [7, .. "Example"u8, 4, .. "test"u8, 0];

        // The trailing 0, 1, 0, 1 are QTYPE and QCLASS; the label "Example" comes back lowercased
        // and the labels are joined with dots.
        Assert.Equal("example.test", DohForwarder.ParseQName([.. header, .. name, 0, 1, 0, 1]));
        // 0xC0 0x0C is a compression pointer, which is rejected rather than followed.
        Assert.Null(DohForwarder.ParseQName([.. header, 0xC0, 0x0C, 0, 1, 0, 1]));
        // The slice keeps the length byte 7 but only five letters, so the label runs past the end
        // of the buffer.
        Assert.Null(DohForwarder.ParseQName([.. header, .. name[..6]]));
        // The question count is zero here, so even a well-formed name is not read.
        Assert.Null(DohForwarder.ParseQName([0x12, 0x34, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, .. name]));
    }

    [Fact]
    public void IsBootstrapName_matches_the_doh_and_api_hosts_only()
    {
        // Matching ignores case and a trailing dot on either side, and a null host never matches
        // anything, including a null query.
        Assert.True(DohForwarder.IsBootstrapName("DOH.example.", "doh.example", "api.example"));
        Assert.True(DohForwarder.IsBootstrapName("api.example", null, "api.example."));
        Assert.False(DohForwarder.IsBootstrapName("other.example", "doh.example", "api.example"));
        Assert.False(DohForwarder.IsBootstrapName(null, null, null));
    }

    [Fact]
    public void PauseDescription_names_why_the_internet_is_off()
    {
        Assert.Equal("Allowed", Policy.PauseDescription(null));
        // A reason alone does not pause anything; PausedNow or InternetPaused is needed before any
        // reason is named.
        Assert.Equal("Allowed", Policy.PauseDescription(new Policy { PausedReason = "PARENT" }));
        Assert.Equal("Paused for bedtime", Policy.PauseDescription(new Policy { PausedNow = true, PausedReason = "BEDTIME" }));
        // A routine pause names the routine in curly quotes when one is given, and uses generic
        // text when it is absent.
        Assert.Equal("Paused for “Gaming”", Policy.PauseDescription(new Policy { PausedNow = true, PausedReason = "ROUTINE", PausedRoutine = "Gaming" }));
        Assert.Equal("Paused for a routine", Policy.PauseDescription(new Policy { PausedNow = true, PausedReason = "ROUTINE" }));
        Assert.Equal("Paused by a parent", Policy.PauseDescription(new Policy { InternetPaused = true }));
        Assert.Equal("Paused", Policy.PauseDescription(new Policy { PausedNow = true }));
    }

    [Fact]
    public void StopMessages_fall_back_to_the_offline_text()
    {
        // StopCheck.Ok has no message of its own, so For returns the Offline text.
        Assert.Equal(StopMessages.Map[StopCheck.Offline], StopMessages.For(StopCheck.Ok));
        Assert.StartsWith("Too many tries", StopMessages.For(StopCheck.RateLimited));
    }
}
