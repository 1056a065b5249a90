using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Ipc;
using Shield.Core.Models;
using Shield.Core.Network;
using Shield.Core.Services;

namespace Shield.Tests;

public class IpcAndForwarderTests : DataFolderTest
{
    [Fact]
    public async Task Pipe_server_answers_requests_and_rejects_bad_lines()
    {
        var tokens = new TokenStore(NullLogger<TokenStore>.Instance);
        var policies = new PolicyStore(NullLogger<PolicyStore>.Instance);
        var events = new RecentEventsStore(NullLogger<RecentEventsStore>.Instance);
        policies.Set(new Policy { FilterLevel = "STRICT" });
        events.Record("DNS_BLOCKED");
        var handler = new IpcHandler(tokens, policies, events, new ApiClient(new HttpClient(), NullLogger<ApiClient>.Instance),
            _ => Task.CompletedTask, _ => Task.CompletedTask, NullLogger.Instance);
        // Each run uses a unique pipe name, so parallel runs never connect to each other's server.
        var name = $"shield-test-{Guid.NewGuid():N}";
        using var cts = new CancellationTokenSource();
        var server = new IpcPipeServer(name, handler, NullLogger.Instance).RunAsync(cts.Token);
        var client = new IpcClient(name);

        var status = await client.SendAsync(new IpcRequest("status"));
        Assert.Equal((true, false), (status.Ok, status.Enrolled));
        Assert.NotNull(status.LastCheckInUtc);
        Assert.Equal("STRICT", (await client.SendAsync(new IpcRequest("policy"))).Policy!.FilterLevel);
        Assert.Equal("DNS_BLOCKED", Assert.Single((await client.SendAsync(new IpcRequest("events"))).Events!).Type);
        Assert.Equal("Unknown request.", (await client.SendAsync(new IpcRequest("reboot"))).Message);
        Assert.Contains("Malformed request.", await Raw(name, "hello\n"));
        // A line of exactly MaxRequestBytes with no newline is refused.
        Assert.Contains("Request too large or empty.", await Raw(name, new string('x', IpcProtocol.MaxRequestBytes)));

        cts.Cancel();
        await server;
    }

    private static async Task<string> Raw(string name, string line)
    {
        await using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line));
        // ReadToEndAsync returns only when the server closes the pipe, so this also shows it hangs
        // up after rejecting.
        return await new StreamReader(pipe).ReadToEndAsync();
    }

    [Fact]
    public async Task Forwarder_answers_through_doh_and_bootstraps_its_own_hosts()
    {
        // The stand-in's certificate is trusted through SSL_CERT_FILE (test.runsettings).
        await using var server = await StartServer(
            seed => seed.Hosts["api.shield.test"] = "192.0.2.30", Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
        var tokens = new TokenStore(NullLogger<TokenStore>.Instance);
        var port = FreeUdpPort();
        using var forwarder = new DohForwarder(tokens, NullLogger<DohForwarder>.Instance, port, "api.shield.test",
            () => [new IPEndPoint(IPAddress.Loopback, server.DnsPort)]);
        await forwarder.StartAsync(CancellationToken.None);
        // A second start must be harmless while already running.
        await forwarder.StartAsync(CancellationToken.None);
        Assert.True(forwarder.IsRunning);

        // Not enrolled: only the bootstrap names are answered.
        Assert.Null(await Query(port, "example.test"));
        Assert.Equal("192.0.2.30", await Query(port, "api.shield.test"));

        // .NET rereads SSL_CERT_FILE at most every 5 s: an earlier test may have loaded the old one just now.
        await Enroll(server);
        string? answer = null;
        for (var i = 0; i < 3 && answer is null; i++) answer = await Query(port, "example.test");
        Assert.Equal("192.0.2.10", answer);

        await forwarder.StopAsync();
        Assert.False(forwarder.IsRunning);
        // Binding the port again throws if StopAsync left the socket open.
        using var again = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Sends an A query; the answer's address, or null when nothing comes back in time.</summary>
    private static async Task<string?> Query(int port, string name)
    {
        // Each label gets a length prefix: "api.shield.test" becomes 3 api 6 shield 4 test,
        // followed by 0.
        byte[] query = [0xAB, 0xCD, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0,
            .. name.Split('.').SelectMany(l => (byte[])[(byte)l.Length, .. Encoding.ASCII.GetBytes(l)]), 0, 0, 1, 0, 1];
        using var udp = new UdpClient();
        await udp.SendAsync(query, new IPEndPoint(IPAddress.Loopback, port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            var answer = (await udp.ReceiveAsync(timeout.Token)).Buffer;
            // A reply must echo the query's two-byte ID.
            Assert.Equal(query[..2], answer[..2]);
            // The last four bytes are read as the address, which holds only when the reply ends
            // with one A record.
            return new IPAddress(answer[^4..]).ToString();
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
