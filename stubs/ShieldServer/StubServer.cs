// The stand-in's state and endpoints: the device API under /api/v1/, DoH at /dns-query over HTTPS
// with a self-signed certificate for localhost, and plain UDP DNS, all on loopback.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ShieldServer;

/// <summary>What the stand-in starts with: codes, PIN, child name, policy and a hosts map.</summary>
public sealed class Seed
{
    public List<string> PairingCodes { get; set; } = [];
    public string Pin { get; set; } = string.Empty;
    public List<string> OverrideCodes { get; set; } = [];
    public string ChildName { get; set; } = string.Empty;
    public JsonObject Policy { get; set; } = [];
    public Dictionary<string, string> Hosts { get; set; } = [];

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"{path} holds no seed.");
}

public sealed class StubServer : IAsyncDisposable
{
    private const int MaxWrongTries = 5;

    private readonly Seed _seed;
    private readonly ConcurrentDictionary<string, Guid> _devices = new();
    private readonly ConcurrentDictionary<Guid, int> _wrongTries = new();
    private readonly object _gate = new();
    private WebApplication _app = null!;
    private UdpClient _udp = null!;
    private Task _udpLoop = Task.CompletedTask;

    private StubServer(Seed seed) => _seed = seed;

    public string ApiBaseUrl { get; private set; } = string.Empty;
    public string DohHostname { get; private set; } = string.Empty;
    public int DnsPort { get; private set; }
    public string PemPath { get; private set; } = string.Empty;

    /// <summary>Starts all three listeners; port 0 picks a free one.</summary>
    public static async Task<StubServer> StartAsync(Seed seed, int apiPort, int dohPort, int dnsPort, string pemPath)
    {
        var server = new StubServer(seed) { PemPath = pemPath };
        var cert = CreateCertificate();
        await File.WriteAllTextAsync(pemPath, cert.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, apiPort);
            k.Listen(IPAddress.Loopback, dohPort, l => l.UseHttps(cert));
        });
        server._app = builder.Build();
        server.MapEndpoints();
        await server._app.StartAsync();

        var ports = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.Select(a => new Uri(a)).ToList();
        server.ApiBaseUrl = $"http://127.0.0.1:{ports.First(u => u.Scheme == "http").Port}/api/v1/";
        server.DohHostname = $"localhost:{ports.First(u => u.Scheme == "https").Port}";

        server._udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, dnsPort));
        server.DnsPort = ((IPEndPoint)server._udp.Client.LocalEndPoint!).Port;
        server._udpLoop = server.ServeUdpAsync();
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _udp.Dispose();
        await _udpLoop;
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new { message }, statusCode: status);

    /// <summary>The device a Bearer token was issued to, or null.</summary>
    private Guid? Device(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
               _devices.TryGetValue(header["Bearer ".Length..], out var id) ? id : null;
    }

    /// <summary>Checks a code for a device: 429 after too many wrong tries, 403 when wrong.</summary>
    private IResult Verify(Guid device, Func<bool> matches)
    {
        lock (_gate)
        {
            if (_wrongTries.GetValueOrDefault(device) >= MaxWrongTries)
                return Error(429, "Too many attempts.");
            if (matches()) return Results.NoContent();
            _wrongTries[device] = _wrongTries.GetValueOrDefault(device) + 1;
            return Error(403, "That code is wrong or already used.");
        }
    }

    private void MapEndpoints()
    {
        var api = _app.MapGroup("/api/v1/device");
        api.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Path.Value!.EndsWith("/enroll") || Device(ctx.HttpContext) is not null
                ? await next(ctx)
                : Error(401, "Unknown device token."));

        api.MapPost("enroll", (JsonObject body) =>
        {
            var code = (string?)body["pairingCode"];
            lock (_gate)
            {
                if (code is null || !_seed.PairingCodes.Remove(code))
                    return Error(403, "That pairing code is not valid or was already used.");
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var deviceId = Guid.NewGuid();
            _devices[token] = deviceId;
            return Results.Json(new
            {
                deviceToken = token, deviceId, childId = Guid.NewGuid(), childName = _seed.ChildName,
                tenantId = Guid.NewGuid(), dohHostname = DohHostname,
            });
        });
        api.MapPost("heartbeat", () => Results.Json(new
        {
            dohHostname = DohHostname, serverNowEpochMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }));
        api.MapGet("policy", () => Results.Json(_seed.Policy));
        api.MapPost("events/batch", (JsonObject body) =>
            Results.Json(new { accepted = (body["events"] as JsonArray)?.Count ?? 0 }));
        api.MapPost("tamper", () => Results.NoContent());
        api.MapPost("verify-anti-uninstall-pin", (HttpContext ctx, JsonObject body) =>
            Verify(Device(ctx)!.Value, () => (string?)body["pin"] == _seed.Pin));
        api.MapPost("verify-override-code", (HttpContext ctx, JsonObject body) =>
            Verify(Device(ctx)!.Value, () => (string?)body["code"] is { } code && _seed.OverrideCodes.Remove(code)));

        _app.MapPost("/dns-query", async (HttpContext ctx) =>
        {
            if (!ctx.Request.IsHttps) return Results.NotFound();
            if (Device(ctx) is null) return Error(401, "Unknown device token.");
            if (ctx.Request.ContentType != "application/dns-message") return Results.StatusCode(415);
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            var answer = DnsAnswer.For(body.ToArray(), _seed.Hosts);
            return answer is null ? Results.BadRequest() : Results.Bytes(answer, "application/dns-message");
        });
    }

    private async Task ServeUdpAsync()
    {
        while (true)
        {
            UdpReceiveResult query;
            try { query = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (DnsAnswer.For(query.Buffer, _seed.Hosts) is { } answer)
                await _udp.SendAsync(answer, query.RemoteEndPoint);
        }
    }
}
