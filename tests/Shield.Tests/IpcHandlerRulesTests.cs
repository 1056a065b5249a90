using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Ipc;
using Shield.Core.Models;
using Shield.Core.Services;

namespace Shield.Tests;

/// <summary>IpcHandler's own rules, with small fakes of what it is handed.</summary>
public class IpcHandlerRulesTests : DataFolderTest
{
    /// <summary>
    /// Enrollment here is just a non-null AccessToken. The DoH hostname is always null.
    /// </summary>
    private sealed class Tokens : ITokenStore
    {
        public string? AccessToken { get; set; }
        public bool IsEnrolled => AccessToken is not null;
        public Guid? DeviceId => null;
        public string? DohHostname => null;
        public string? ChildName { get; set; }
        public void SetDeviceToken(string deviceToken, Guid deviceId, string dohHostname, string childName) =>
            (AccessToken, ChildName) = (deviceToken, childName);
        public void UpdateDeviceToken(string deviceToken) => AccessToken = deviceToken;
        public void UpdateDohHostname(string dohHostname) { }
        public void Clear() => AccessToken = null;
    }

    private sealed class Policies : IPolicyStore
    {
        public Policy Current { get; set; } = null!;
        public DateTimeOffset? LastUpdated => null;
        public event EventHandler<Policy>? PolicyChanged { add { } remove { } }
        public void Set(Policy policy) => Current = policy;
        public void Clear() => Current = null!;
    }

    private sealed class Events : IRecentEventsStore
    {
        public IReadOnlyList<RecentEvent> Recent => [];
        public void Record(string eventType) { }
        public void Clear() { }
    }

    private sealed class FakeApi : IApiClient
    {
        public int Calls;
        public StopCheck Check = StopCheck.Ok;
        public Exception? Failure;

        /// <summary>
        /// Every call is counted, failing ones included, so Calls shows whether the handler reached
        /// the API at all.
        /// </summary>
        private T Answer<T>(Func<T> value) { Calls++; return Failure is null ? value() : throw Failure; }
        public Task<EnrollResponse> EnrollAsync(string pairingCode, CancellationToken ct = default) =>
            Task.FromResult(Answer(() => new EnrollResponse { DeviceToken = "t", ChildName = "Sam" }));
        public Task<Policy> FetchPolicyAsync(CancellationToken ct = default) => Task.FromResult(Answer(() => new Policy()));
        public Task<StopCheck> VerifyStopCodeAsync(string code, CancellationToken ct = default) => Task.FromResult(Answer(() => Check));
        public Task<TOut> GetAsync<TOut>(string path, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TOut> PostAsync<TIn, TOut>(string path, TIn body, CancellationToken ct = default) => throw new NotSupportedException();
        public Task PostAsync<TIn>(string path, TIn body, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ActivityBatchResponse> ReportActivityAsync(IEnumerable<ActivityEvent> events, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ReportTamperAsync(string eventType, IReadOnlyDictionary<string, object>? details = null, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private readonly Tokens _tokens = new();
    private readonly Policies _policies = new();
    private readonly FakeApi _api = new();
    private int _stopped;
    /// <summary>
    /// The clock moves only when a test adds to _now, so the attempt window is deterministic.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UnixEpoch;

    private IpcHandler Handler() => new(_tokens, _policies, new Events(), _api,
        _ => Task.CompletedTask, _ => { _stopped++; return Task.CompletedTask; },
        NullLogger.Instance, () => _now);

    /// <summary>
    /// Attempts are counted per source, and the default source is "kid".
    /// </summary>
    private Task<IpcResponse> Send(IpcHandler handler, string op, string? code, string source = "kid") =>
        handler.HandleAsync(new IpcRequest(op, code), source, CancellationToken.None);

    [Fact]
    public async Task Pair_and_stop_share_one_attempt_window_per_caller()
    {
        var handler = Handler();
        // Malformed pair codes and stops both count. These five tries from one caller use up the
        // shared window.
        for (var i = 0; i < 3; i++) await Send(handler, "pair", "12");
        for (var i = 0; i < 2; i++) await Send(handler, "stop", "12");

        Assert.StartsWith("Too many attempts", (await Send(handler, "pair", "123456")).Message);
        Assert.StartsWith("Too many attempts", (await Send(handler, "stop", "1234")).Message);
        // Another source has its own window, so the parent can still pair.
        Assert.True((await Send(handler, "pair", "123456", source: "parent")).Ok);
        _now += TimeSpan.FromMinutes(1);
        // After a minute the kid is answered again: the window is over, and the parent's pairing
        // has taken effect.
        Assert.Equal("This device is already paired.", (await Send(handler, "pair", "123456")).Message);
    }

    [Fact]
    public async Task Pair_needs_six_digits_and_an_unpaired_device()
    {
        var handler = Handler();
        Assert.Equal("Enter the 6-digit code from the parent portal.", (await Send(handler, "pair", "12345a")).Message);
        // A code that is not six digits never reaches the API.
        Assert.Equal(0, _api.Calls);

        _tokens.AccessToken = "existing";
        Assert.Equal("This device is already paired.", (await Send(handler, "pair", "123456")).Message);
        // An already paired device is refused before any API call.
        Assert.Equal(0, _api.Calls);

        _tokens.AccessToken = null;
        _api.Failure = new ApiException(403, "That pairing code is not valid.");
        var refused = await Send(handler, "pair", "123456");
        // The server's message is passed through to the caller unchanged.
        Assert.Equal((false, "That pairing code is not valid."), (refused.Ok, refused.Message));
    }

    [Fact]
    public async Task Stop_checks_the_code_only_on_an_enrolled_device()
    {
        var handler = Handler();
        var unenrolled = await Send(handler, "stop", null);
        // An unenrolled device is answered Ok without checking a code, calling the API or running
        // the stop callback.
        Assert.True(unenrolled.Ok);
        Assert.Equal((0, 0), (_api.Calls, _stopped));

        _tokens.AccessToken = "t";
        _api.Check = StopCheck.Incorrect;
        var refused = await Send(handler, "stop", "9999");
        Assert.Equal((false, StopMessages.For(StopCheck.Incorrect)), (refused.Ok, refused.Message));
        Assert.Equal(0, _stopped);

        _api.Check = StopCheck.Ok;
        Assert.True((await Send(handler, "stop", "1234")).Ok);
        Assert.Equal(1, _stopped);
    }

    [Fact]
    public async Task Stop_keeps_protection_on_when_the_tamper_off_refresh_fails()
    {
        _tokens.AccessToken = "t";
        _policies.Current = new Policy { TamperProtectionEnabled = false };
        // Status 0 stands for a network failure. With tamper protection off locally, the handler
        // still asks the server, and this failure keeps protection on with the Offline message.
        _api.Failure = new ApiException(0, "Network error");

        var response = await Send(Handler(), "stop", null);

        Assert.Equal((false, StopMessages.For(StopCheck.Offline)), (response.Ok, response.Message));
        Assert.Equal(0, _stopped);
    }
}
