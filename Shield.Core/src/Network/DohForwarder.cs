using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;
using Shield.Core.Services;

namespace Shield.Core.Network;

/// <summary>
/// Local UDP/53 forwarder. Point the OS DNS at the loopback listener → this
/// forwarder → the DoH upstream (with device token).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class DohForwarder : IDohForwarder, IDisposable
{
    private const int DnsPort = 53;
    private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BootstrapTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Exclusive-bind backoff. There are as many bind attempts as entries;
    /// each entry is the delay after that attempt fails, and the first attempt
    /// runs immediately. A conflict that outlives the schedule is logged and
    /// never retried forever.
    /// </summary>
    private static readonly TimeSpan[] BindRetryDelays =
    [
        TimeSpan.FromMilliseconds(200),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
    ];

    private readonly ITokenStore _tokens;
    private readonly HttpClient _http;
    private readonly ILogger<DohForwarder> _log;
    private readonly IPEndPoint _listenEndpoint;
    private readonly string? _apiHost;
    private readonly Func<IReadOnlyList<IPEndPoint>> _bootstrapServers;
    private readonly object _gate = new();
    private CancellationTokenSource? _loopCts;
    private UdpClient? _socket;
    private Task? _loopTask;
    private long _lastWarnTicks;

    public bool IsRunning
    {
        get { lock (_gate) { return _socket is not null && _loopTask is { IsCompleted: false }; } }
    }

    internal DohForwarder(
        ITokenStore tokens,
        ILogger<DohForwarder> log,
        int listenPort,
        string? apiHost = null,
        Func<IReadOnlyList<IPEndPoint>>? bootstrapServers = null)
    {
        _tokens = tokens;
        _log = log;
        _http = new HttpClient { Timeout = UpstreamTimeout };
        _listenEndpoint = new IPEndPoint(IPAddress.Loopback, listenPort);
        _apiHost = apiHost;
        // By default only the fixed public resolvers are used, because a null snapshot contributes
        // no adapter servers.
        _bootstrapServers = bootstrapServers ?? (() => BootstrapEndpoints(null));
    }

    public static IReadOnlyList<IPEndPoint> BootstrapEndpoints(IReadOnlyList<AdapterDnsState>? snapshot)
    {
        // Loopback and link-local sources are dropped because they would loop back into this
        // listener or be unreachable. The two public resolvers are always appended last, and
        // Distinct keeps the first occurrence.
        return (snapshot ?? [])
            .SelectMany(a => a.OriginalIpv4Servers)
            .Select(x => IPAddress.TryParse(x, out var ip) ? ip : null)
            .Where(ip => ip is not null && !IPAddress.IsLoopback(ip) && !ip.IsIPv6LinkLocal &&
                         !(ip.GetAddressBytes() is [169, 254, ..]))
            .Select(ip => ip!)
            .Concat([IPAddress.Parse("1.1.1.1"), IPAddress.Parse("8.8.8.8")])
            .Distinct()
            .Select(ip => new IPEndPoint(ip, DnsPort))
            .ToList();
    }

    public async Task StartAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // A started forwarder makes this a no-op. The check is repeated after binding because
            // the lock is not held while binding.
            if (_socket is not null)
            {
                return;
            }
        }

        UdpClient? udp = null;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                udp = new UdpClient();
                // Exclusive so a conflict is a hard error rather than a
                // silent port steal that Windows then resolves unpredictably.
                udp.Client.ExclusiveAddressUse = true;
                udp.Client.Bind(_listenEndpoint);
                break;
            }
            catch (Exception ex)
            {
                // A socket that failed to bind must not leak from the retry loop.
                udp?.Dispose();
                udp = null;

                // attempt is zero-based, so this fires on the fourth failure when there are four
                // delays.
                if (attempt + 1 >= BindRetryDelays.Length)
                {
                    // A non-cancellation error while starting is a
                    // configuration problem, not an operator abort.
                    _log.LogError(
                        ex,
                        "DohForwarder: failed to bind {Endpoint} after {Attempts} attempts " +
                        "— something else holds this port (see this method's doc comment: on Windows " +
                        "this can be the device's own unprivileged user, not just another DNS tool)",
                        _listenEndpoint,
                        BindRetryDelays.Length);
                    return;
                }

                try
                {
                    await Task.Delay(BindRetryDelays[attempt], ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // udp is already null here; cancellation during backoff abandons startup
                    // without logging.
                    udp?.Dispose();
                    return;
                }
            }
        }

        if (udp is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_socket is not null)
            {
                // Someone else won the race while we were binding. Keep their
                // listener and don't leak ours.
                udp.Dispose();
                return;
            }

            _socket = udp;
            // The loop token is linked to the start token, so cancelling the caller's token also
            // stops the receive loop.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _loopTask = RunLoopAsync(udp, _loopCts.Token);
        }
        _log.LogInformation("DohForwarder: listening on {Endpoint}", _listenEndpoint);
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        UdpClient? sock;
        Task? task;
        lock (_gate)
        {
            cts = _loopCts;
            sock = _socket;
            task = _loopTask;
            _loopCts = null;
            _socket = null;
            _loopTask = null;
        }
        if (cts is null)
        {
            return;
        }
        cts.Cancel();
        // Disposing the socket also unblocks a pending ReceiveAsync, which then exits through
        // ObjectDisposedException.
        sock?.Dispose();
        try
        {
            if (task is not null)
            {
                await task.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cts.Dispose();
        }
        _log.LogInformation("DohForwarder: stopped");
    }

    private async Task RunLoopAsync(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                _log.LogDebug(ex, "DohForwarder: receive failed, continuing");
                continue;
            }

            // Each query is handled fire-and-forget so a slow upstream does not block receiving.
            // StopAsync does not wait for these in-flight forwards.
            _ = ForwardOneAsync(datagram, ct);
        }
    }

    private void WarnRateLimited(string message)
    {
        // At most once a minute, so a dead service can't flood the log.
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastWarnTicks);
        // Zero is treated as "never warned". If the compare-exchange loses the race, that caller
        // skips its warning, so a burst produces one warning.
        if (last != 0 && unchecked(now - last) < 60_000)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _lastWarnTicks, now, last) == last)
        {
            _log.LogWarning("DohForwarder: {Message} (logged at most once a minute)", message);
        }
    }

    // Read Question[0].QNAME from wire format, lowercased.
    // QDCOUNT>=1 required; compression pointers stop traversal.
    internal static string? ParseQName(byte[] packet)
    {
        // The 12-byte header comes first, and QDCOUNT is read big-endian from bytes 4 and 5. For
        // example, bytes 00 01 give 1 question.
        if (packet.Length < 13 || (packet[4] << 8 | packet[5]) < 1)
        {
            return null; // no question
        }
        var name = new StringBuilder();
        var pos = 12;
        while (pos < packet.Length)
        {
            var len = packet[pos++];
            if (len == 0)
            {
                return name.ToString().ToLowerInvariant();
            }
            // Lengths 64 to 255 include the compression-pointer prefix 0xC0, so any name that uses
            // a pointer yields null rather than a partial name.
            if (len > 63 || pos + len > packet.Length)
            {
                return null; // compression pointer or junk
            }
            if (name.Length > 0)
            {
                name.Append('.');
            }
            name.Append(Encoding.ASCII.GetString(packet, pos, len));
            pos += len;
        }
        // The packet ran out before the zero-length terminator.
        return null;
    }

    // Normalize DoH host and API host with trailing-dot strip + OrdinalIgnoreCase compare.
    internal static bool IsBootstrapName(string? qname, string? dohHost, string? apiHost)
    {
        var name = Normalize(qname);
        return name is not null
               && (string.Equals(name, Normalize(dohHost), StringComparison.OrdinalIgnoreCase)
                   || string.Equals(name, Normalize(apiHost), StringComparison.OrdinalIgnoreCase));
    }

    internal static string? Normalize(string? h) =>
        string.IsNullOrWhiteSpace(h) ? null : h.Trim().TrimEnd('.');

    /// <summary>
    /// Resolve an intercepted name directly over the bootstrap servers,
    /// bypassing this forwarder. Returns null when no server answers with a
    /// matching ID.
    /// </summary>
    private async Task<byte[]?> BootstrapAsync(byte[] query, CancellationToken ct)
    {
        // Servers are tried in order and the first reply with a matching ID wins; a timeout or
        // socket error moves on to the next server.
        foreach (var ep in _bootstrapServers())
        {
            try
            {
                using var udp = new UdpClient(ep.AddressFamily);
                udp.Connect(ep);
                await udp.SendAsync(query, query.Length).ConfigureAwait(false);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(BootstrapTimeout);
                var response = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                // Drop responses whose ID does not match the query ID.
                if (response.Buffer.Length >= 2 &&
                    response.Buffer[0] == query[0] && response.Buffer[1] == query[1])
                {
                    return response.Buffer;
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException)
            {
                // A per-server timeout is swallowed, but cancellation of the caller's token stops
                // the whole loop and propagates.
                ct.ThrowIfCancellationRequested();
            }
        }
        return null;
    }

    public void Dispose()
    {
        _socket?.Dispose();
        _loopCts?.Dispose();
        _http.Dispose();
    }
}
