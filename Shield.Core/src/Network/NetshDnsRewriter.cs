using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;

namespace Shield.Core.Network;

/// <summary>
/// Result of a child process — typed so no magic string/int bleeds across
/// the abstraction seam.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Only exit code 0 counts; the runner reports -1 both for a process that failed to start and
    /// for one killed on timeout.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

/// <summary>
/// Production DNS rewriter, wrapping <c>netsh.exe interface ip(v6) ...</c>
/// through an injected <see cref="IProcessRunner"/>. Parses output tolerantly
/// and restores adapters exactly as they were captured — including those in
/// DHCP mode, which it puts back via <c>source=dhcp</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetshDnsRewriter : IDnsRewriter
{
    /// <summary>
    /// Word-bounded and case-insensitive, so "vEthernet (Default Switch)" is skipped while plain
    /// "Ethernet" is not.
    /// </summary>
    private const string ExclusionPattern =
        @"\b(virtual|vethernet|hyper-?v|loopback|bluetooth|tunnel|wan\s+miniport|isatap|teredo|wsl)\b";

    /// <summary>
    /// Names we treat as virtual and skip when applying or capturing, to
    /// avoid clobbering adapters the rest of the machine relies on.
    /// </summary>
    private static readonly Regex ExclusionRegex = new(
        ExclusionPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // `interface ipv4 show dnsservers` output consists of blocks, each starting
    // with a `Configuration for interface "<name>"` header. The lines under the
    // header carry the adapter's DNS server addresses until the next header.
    private static readonly Regex InterfaceHeaderRegex = new(
        @"^Configuration for interface\s+""(?<name>[^""]+)""\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs whitespace after the colon, so a bare continuation line such as "    2001:db8::1"
    /// never matches and keeps the whole address.
    /// </summary>
    private static readonly Regex LabelPrefixRegex = new(
        @"^[^:]+:\s+",
        RegexOptions.Compiled);

    private readonly IProcessRunner _proc;
    private readonly ILogger<NetshDnsRewriter> _log;

    public NetshDnsRewriter(IProcessRunner proc, ILogger<NetshDnsRewriter> log)
    {
        _proc = proc;
        _log = log;
    }

    /// <summary>
    /// Reads both families keyed by adapter name, ignoring case. An adapter that appears in only
    /// one family is still captured, with an empty server list for the other.
    /// </summary>
    public async Task<IReadOnlyList<AdapterDnsState>> CaptureCurrentAsync(CancellationToken ct)
    {
        var v4 = await ShowDnsServersAsync(family: 4, ct).ConfigureAwait(false);
        // A failed IPv4 show lists no adapters; an empty baseline saved from it would leave nothing
        // to restore.
        if (!v4.Succeeded) throw new InvalidOperationException($"netsh show dnsservers failed, exit={v4.ExitCode}");
        var v6 = await ShowDnsServersAsync(family: 6, ct).ConfigureAwait(false);

        var v4Adapters = ParseShowOutput(v4);
        var v6Adapters = ParseShowOutput(v6);

        var names = v4Adapters.Keys.Union(v6Adapters.Keys, StringComparer.OrdinalIgnoreCase).ToArray();
        var list = new List<AdapterDnsState>();
        foreach (var name in names)
        {
            if (IsExcluded(name)) continue;
            var ipv4 = v4Adapters.TryGetValue(name, out var a) ? a : AdapterShowBlock.Empty;
            var ipv6 = v6Adapters.TryGetValue(name, out var b) ? b : AdapterShowBlock.Empty;
            // One family showing DHCP marks the whole adapter automatic, and RestoreAsync then
            // resets both families to DHCP.
            var isDhcp = ipv4.IsDhcp || ipv6.IsDhcp;
            list.Add(new AdapterDnsState(name, ipv4.Index ?? ipv6.Index ?? string.Empty, ipv4.Servers, ipv6.Servers, isDhcp));
        }

        _log.LogInformation("DnsRewriter: captured baseline for {Count} real adapters", list.Count);
        return list;
    }

    /// <summary>
    /// The IPv4 resolver is required and must parse as an address. The IPv6 one is optional and is
    /// silently skipped when null or unparsable.
    /// </summary>
    public async Task ApplyAsync(string shieldResolverIpv4, string? shieldResolverIpv6, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shieldResolverIpv4);
        if (!LooksLikeIp(shieldResolverIpv4))
        {
            throw new ArgumentException("Not an IP address.", nameof(shieldResolverIpv4));
        }
        // Target adapters come from IPv4 show output only, so an adapter listed only in the IPv6
        // output is left untouched.
        var names = await ListRealAdapterNamesAsync(ct).ConfigureAwait(false);
        foreach (var name in names)
        {
            // A failed netsh call is logged, not thrown, so one adapter's failure does not stop
            // the rest.
            await SetIpv4PrimaryAsync(name, shieldResolverIpv4, ct).ConfigureAwait(false);
            if (LooksLikeIp(shieldResolverIpv6))
            {
                await SetIpv6PrimaryAsync(name, shieldResolverIpv6!, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Checks IPv4 only, and only that the resolver is the first listed server; further servers are
    /// allowed. When the output has no non-excluded adapter, nothing fails and the result is true;
    /// a failed show checks nothing and gives false.
    /// </summary>
    public async Task<bool> VerifyAppliedAsync(string shieldResolverIpv4, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shieldResolverIpv4);
        var v4 = await ShowDnsServersAsync(family: 4, ct).ConfigureAwait(false);
        if (!v4.Succeeded) { return false; }
        var current = ParseShowOutput(v4);
        foreach (var (name, (servers, _, _)) in current)
        {
            if (IsExcluded(name)) continue;
            if (servers.Length == 0) { return false; }
            // Plain text comparison, so the address must be written exactly as netsh prints it.
            if (!string.Equals(servers[0], shieldResolverIpv4, StringComparison.OrdinalIgnoreCase))
            { return false; }
        }
        return true;
    }

    public async Task RestoreAsync(IReadOnlyList<AdapterDnsState> snapshot, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        foreach (var adapter in snapshot)
        {
            // The name is embedded inside quotes in the netsh argument string, so a quote in it
            // would end the argument early. Names parsed from show output can't contain one, but
            // the snapshot is supplied by the caller.
            if (adapter.AdapterName?.Contains('"') == true)
            {
                _log.LogWarning("DnsRewriter: skipping adapter with an unsafe name");
                continue;
            }
            // Captured server lists are ignored for automatic adapters. Both families go back to
            // DHCP, and exit codes are not checked.
            if (adapter.WasAutomatic)
            {
                await RunNetshAsync(
                    $"interface ipv4 set dnsservers name=\"{adapter.AdapterName}\" source=dhcp",
                    ct).ConfigureAwait(false);
                await RunNetshAsync(
                    $"interface ipv6 set dnsservers name=\"{adapter.AdapterName}\" source=dhcp",
                    ct).ConfigureAwait(false);
            }
            else
            {
                // A family with no valid captured servers gets no command and keeps whatever it
                // has now.
                await RestoreStaticAsync(adapter.AdapterName, adapter.OriginalIpv4Servers, family: 4, ct)
                    .ConfigureAwait(false);
                await RestoreStaticAsync(adapter.AdapterName, adapter.OriginalIpv6Servers, family: 6, ct)
                    .ConfigureAwait(false);
            }
        }
    }

    private async Task<IReadOnlyList<string>> ListRealAdapterNamesAsync(CancellationToken ct)
    {
        var raw = await ShowDnsServersAsync(family: 4, ct).ConfigureAwait(false);
        // Throws rather than apply to no adapter and report success.
        if (!raw.Succeeded) throw new InvalidOperationException($"netsh show dnsservers failed, exit={raw.ExitCode}");
        var map = ParseShowOutput(raw);
        return map.Keys.Where(n => !IsExcluded(n)).ToArray();
    }

    private async Task SetIpv4PrimaryAsync(string adapterName, string ipv4, CancellationToken ct)
    {
        var result = await RunNetshAsync(
            $"interface ipv4 set dnsservers name=\"{adapterName}\" source=static address={ipv4} register=primary validate=no",
            ct).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            _log.LogWarning(
                "DnsRewriter: failed to set IPv4 DNS on '{Adapter}' exit={Exit} err={Err}",
                adapterName, result.ExitCode, Truncate(result.StdErr));
        }
    }

    private async Task SetIpv6PrimaryAsync(string adapterName, string ipv6, CancellationToken ct)
    {
        var result = await RunNetshAsync(
            $"interface ipv6 set dnsservers name=\"{adapterName}\" source=static address={ipv6} register=primary validate=no",
            ct).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            _log.LogWarning(
                "DnsRewriter: failed to set IPv6 DNS on '{Adapter}' exit={Exit} err={Err}",
                adapterName, result.ExitCode, Truncate(result.StdErr));
        }
    }

    private async Task RestoreStaticAsync(string adapterName, string[] servers, int family, CancellationToken ct)
    {
        // Non-address tokens are dropped first. Example: [a, b, c] sets a as primary, then adds b
        // with index=2 and c with index=3, rebuilding the captured order.
        servers = Array.FindAll(servers, LooksLikeIp);
        if (servers.Length == 0) return;
        var familyArg = family == 6 ? "ipv6" : "ipv4";
        var first = servers[0];
        await RunNetshAsync(
            $"interface {familyArg} set dnsservers name=\"{adapterName}\" source=static address={first} register=primary validate=no",
            ct).ConfigureAwait(false);
        for (int i = 1; i < servers.Length; i++)
        {
            // Invariant culture keeps the index in ASCII digits whatever the machine's locale.
            var ordinal = (i + 1).ToString(CultureInfo.InvariantCulture);
            await RunNetshAsync(
                $"interface {familyArg} add dnsservers name=\"{adapterName}\" address={servers[i]} index={ordinal} validate=no",
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 6 selects IPv6; any other value means IPv4.
    /// </summary>
    private Task<ProcessResult> ShowDnsServersAsync(int family, CancellationToken ct)
    {
        var familyArg = family == 6 ? "ipv6" : "ipv4";
        return RunNetshAsync($"interface {familyArg} show dnsservers", ct);
    }

    private Task<ProcessResult> RunNetshAsync(string arguments, CancellationToken ct)
        => _proc.RunAsync("netsh.exe", arguments, ct);

    /// <summary>
    /// True if the given adapter name is one we refuse to touch — virtual
    /// adapters, VPN tunnels, loopback, etc.
    /// </summary>
    internal static bool IsExcluded(string? adapterName)
        => !string.IsNullOrWhiteSpace(adapterName) && ExclusionRegex.IsMatch(adapterName);

    /// <summary>
    /// Parses <c>netsh interface ipv(4|6) show dnsservers</c> output into a
    /// map of adapter name → <see cref="AdapterShowBlock"/>.
    /// </summary>
    internal static IReadOnlyDictionary<string, AdapterShowBlock> ParseShowOutput(ProcessResult result)
    {
        // Keys ignore case, so blocks whose names differ only in case merge, and a later block
        // overwrites an earlier one.
        var map = new Dictionary<string, AdapterShowBlock>(StringComparer.OrdinalIgnoreCase);
        // A failed or timed-out run has empty output and yields an empty map.
        if (string.IsNullOrWhiteSpace(result.StdOut))
        {
            return map;
        }

        string? current = null;
        var currentServers = new List<string>();
        bool currentIsDhcp = false;
        string? currentIndex = null;

        foreach (var raw in result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting on '\n' leaves the '\r' of CRLF output, which would stop the header
            // regex's $ from matching.
            var line = raw.TrimEnd('\r');
            var header = InterfaceHeaderRegex.Match(line);
            if (header.Success)
            {
                // Flush the previous adapter's block before resetting state for the new one.
                CommitBlock(map, current, currentServers, currentIsDhcp, currentIndex);
                current = header.Groups["name"].Value;
                currentServers.Clear();
                currentIsDhcp = false;
                currentIndex = null;
                continue;
            }

            // Lines before the first header belong to no adapter.
            if (current is null) continue;

            // Any line mentioning DHCP, in any case, marks the whole block, whichever line it
            // appears on.
            if (line.Contains("DHCP", StringComparison.OrdinalIgnoreCase))
            { currentIsDhcp = true; }

            // Label words and values such as "None" fail to parse and are dropped.
            foreach (var token in ExtractIpTokens(line))
            {
                if (LooksLikeIp(token))
                { currentServers.Add(token); }
            }
        }

        // The last block has no following header, so it is committed here.
        CommitBlock(map, current, currentServers, currentIsDhcp, currentIndex);
        return map;
    }

    private static void CommitBlock(
        Dictionary<string, AdapterShowBlock> map,
        string? name,
        List<string> servers,
        bool isDhcp,
        string? index)
    {
        if (name is null) return;
        // Copies the list, because the parser clears and reuses it for the next block.
        map[name] = new AdapterShowBlock(servers.ToArray(), isDhcp, index);
    }

    /// <summary>True for IPv4 (1.2.3.4) and IPv6 (::1 / 2001:db8::1) literals.</summary>
    private static bool LooksLikeIp(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        return IPAddress.TryParse(candidate, out _);
    }

    /// <summary>
    /// Tokenises one line of show output. Items are prefixed with a label
    /// followed by a colon (e.g. "Register with which suffix:    None",
    /// "Statically Configured DNS Servers:    2001:db8::1"). We drop everything
    /// up to and including the first ": " and then split the remainder on
    /// whitespace — each remaining word is a candidate IP literal.
    /// </summary>
    private static IEnumerable<string> ExtractIpTokens(string line)
    {
        // Removes only up to the first colon that is followed by whitespace.
        var withoutLabel = LabelPrefixRegex.Replace(line, string.Empty);
        return withoutLabel.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Truncate(string? text, int max = 160)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Flattening keeps each warning on one log line; text beyond 160 characters is cut.
        var flat = text.Replace('\r', ' ').Replace('\n', ' ');
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>
    /// One adapter's block parsed from netsh show output.
    /// </summary>
    internal sealed record AdapterShowBlock(
        string[] Servers,
        bool IsDhcp,
        string? Index)
    {
        /// <summary>
        /// Used for a family missing from show output: no servers, not DHCP, no index.
        /// </summary>
        public static readonly AdapterShowBlock Empty = new(Array.Empty<string>(), false, null);
    }
}
