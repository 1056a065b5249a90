using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Ipc;
using Shield.Core.Models;
using Shield.Core.Services;
using Shield.Core.Telemetry;
using ShieldServer;

namespace Shield.Tests;

/// <summary>The jobs that talk to the backend, against its stand-in.</summary>
public class BackendTests : DataFolderTest, IAsyncLifetime
{
    private StubServer _server = null!;

    /// <summary>
    /// The server's policy reports tamper protection off, so a stop needs no PIN once the local
    /// policy agrees too.
    /// </summary>
    public async Task InitializeAsync() => _server = await StartServer(seed => seed.Policy["tamperProtectionEnabled"] = false);

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    private (IpcHandler Handler, TokenStore Tokens, PolicyStore Policies) Service(Func<CancellationToken, Task> onStopped)
    {
        var tokens = new TokenStore(NullLogger<TokenStore>.Instance);
        var policies = new PolicyStore(NullLogger<PolicyStore>.Instance);
        var handler = new IpcHandler(tokens, policies, new RecentEventsStore(NullLogger<RecentEventsStore>.Instance),
            Api(_server, tokens), _ => Task.CompletedTask, onStopped, NullLogger.Instance);
        return (handler, tokens, policies);
    }

    private static Task<IpcResponse> Send(IpcHandler handler, string op, string? code) =>
        handler.HandleAsync(new IpcRequest(op, code), "local", CancellationToken.None);

    [Fact]
    public async Task Pair_enrolls_once_with_a_seeded_code()
    {
        var (handler, tokens, _) = Service(_ => Task.CompletedTask);

        Assert.Equal("That pairing code is not valid or was already used.", (await Send(handler, "pair", "999999")).Message);
        File.WriteAllText(DataFile("stop.marker"), "");
        var paired = await Send(handler, "pair", "111111");
        Assert.Equal((true, "Sam"), (paired.Ok, paired.ChildName));
        // Pairing again cancels a pending stop.
        Assert.False(File.Exists(DataFile("stop.marker")));
        // A fresh store reads from disk, so this shows that pairing persisted the DoH hostname.
        Assert.Equal(_server.DohHostname, new TokenStore(NullLogger<TokenStore>.Instance).DohHostname);
        // A paired device is refused before its code is checked.
        Assert.Equal("This device is already paired.", (await Send(handler, "pair", "222222")).Message);

        tokens.Clear();
        // Clearing the tokens allows pairing again, but the server has already used up 111111.
        Assert.Equal("That pairing code is not valid or was already used.", (await Send(handler, "pair", "111111")).Message);
    }

    [Fact]
    public async Task Stop_needs_the_pin_unless_the_server_confirms_tamper_protection_is_off()
    {
        var stopped = 0;
        var (handler, _, policies) = Service(_ => { stopped++; return Task.CompletedTask; });
        await Enroll(_server);

        Assert.Equal(StopMessages.For(StopCheck.Incorrect), (await Send(handler, "stop", "9999")).Message);
        Assert.True((await Send(handler, "stop", "1234")).Ok);
        Assert.Equal(1, stopped);

        policies.Set(new Policy { TamperProtectionEnabled = false });
        Assert.True((await Send(handler, "stop", null)).Ok);
        Assert.Equal(2, stopped);
    }

    [Fact]
    public async Task Heartbeat_stores_the_doh_hostname_and_unpairs_on_a_refused_token()
    {
        var tokens = await Enroll(_server);
        var sender = new HeartbeatSender(Api(_server, tokens), tokens, NullLogger<HeartbeatSender>.Instance);
        // A stale hostname is set first, so the next assert shows the heartbeat replaced it.
        tokens.UpdateDohHostname("old.example");

        Assert.NotNull(await sender.SendAsync());
        Assert.Equal(_server.DohHostname, tokens.DohHostname);

        // The server answers 401 to an unknown token. The sender then gives null and clears the
        // stored enrollment, which a fresh store confirms.
        tokens.UpdateDeviceToken("revoked");
        Assert.Null(await sender.SendAsync());
        Assert.False(new TokenStore(NullLogger<TokenStore>.Instance).IsEnrolled);
    }

    /// <summary>
    /// Records each JSON request body before passing the request on, so the test can inspect what
    /// the client sent.
    /// </summary>
    private sealed class Recorder : DelegatingHandler
    {
        public readonly List<JsonNode?> Bodies = [];

        public Recorder() : base(new HttpClientHandler()) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Content is not null) Bodies.Add(JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)));
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task ApiClient_reads_answers_and_surfaces_error_messages()
    {
        var tokens = await Enroll(_server);
        var recorder = new Recorder();
        var api = Api(_server, tokens, recorder);

        Assert.Equal("MODERATE", (await api.FetchPolicyAsync()).FilterLevel);
        Assert.Equal(2, (await api.ReportActivityAsync([new ActivityEvent { Type = "A" }, new ActivityEvent { Type = "B" }])).Accepted);

        await api.ReportTamperAsync("DNS_CHANGED_EXTERNALLY", new Dictionary<string, object?> { ["adapter"] = "Wi-Fi" });
        await api.ReportTamperAsync("PIN_SET");
        // An external DNS change goes out as VPN_KILLED with the original type under
        // details.windowsEvent. PIN_SET goes out as itself with no details.
        Assert.Equal("VPN_KILLED", (string?)recorder.Bodies[^2]!["eventType"]);
        Assert.Equal("DNS_CHANGED_EXTERNALLY", (string?)recorder.Bodies[^2]!["details"]!["windowsEvent"]);
        Assert.Equal("Wi-Fi", (string?)recorder.Bodies[^2]!["details"]!["adapter"]);
        Assert.Equal("PIN_SET", (string?)recorder.Bodies[^1]!["eventType"]);
        Assert.Null(recorder.Bodies[^1]!["details"]);

        tokens.UpdateDeviceToken("revoked");
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.FetchPolicyAsync());
        // ApiException carries both the status and the server's own message.
        Assert.Equal((401, "Unknown device token."), (refused.StatusCode, refused.Message));
    }
}
