namespace Shield.Core.Models;

/// <summary>
/// One adapter's DNS configuration as captured before Shield changed it: what
/// <see cref="Network.IDnsRewriter.RestoreAsync"/> puts back.
/// </summary>
public sealed record AdapterDnsState(
    string AdapterName,
    string Index,
    string[] OriginalIpv4Servers,
    string[] OriginalIpv6Servers,
    bool WasAutomatic);
