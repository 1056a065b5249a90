using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;
using Shield.Core.Services;

namespace Shield.Core.Ipc;

/// <summary>
/// Pure request dispatcher, no pipe plumbing — unit-testable. The
/// authorization boundary is the stop code, enforced server-side in the API.
/// </summary>
public sealed class IpcHandler
{
	private readonly ITokenStore _tokens;
	private readonly IPolicyStore _policies;
	private readonly IRecentEventsStore _events;
	private readonly IApiClient _api;
	private readonly Func<CancellationToken, Task> _onPaired;
	private readonly Func<CancellationToken, Task> _onStopped;
	private readonly ILogger _log;
	private readonly Func<DateTimeOffset> _now;
	/// <summary>
	/// One sliding window of attempt times per caller name, shared by pair and stop.
	/// </summary>
	private readonly Dictionary<string, Queue<DateTimeOffset>> _attempts = new();
	private readonly string _version = typeof(IpcHandler).Assembly.GetName().Version?.ToString() ?? "0.0.0";
	private const int AttemptsPerMinute = 5;

	public IpcHandler(
		ITokenStore tokens,
		IPolicyStore policies,
		IRecentEventsStore events,
		IApiClient api,
		Func<CancellationToken, Task> onPaired,
		Func<CancellationToken, Task> onStopped,
		ILogger log,
		Func<DateTimeOffset>? now = null)
	{
		_tokens = tokens;
		_policies = policies;
		_events = events;
		_api = api;
		_onPaired = onPaired;
		_onStopped = onStopped;
		_log = log;
		_now = now ?? (() => DateTimeOffset.UtcNow);
	}

	/// <param name="source">
	/// Who the pipe caller is — the result of
	/// <c>NamedPipeServerStream.GetImpersonationUserName()</c> in production,
	/// or any stable string (defaults to "local") when running without a
	/// real pipe (unit tests, dev tools).
	/// </param>
	public async Task<IpcResponse> HandleAsync(IpcRequest request, string source, CancellationToken ct)
	{
		// Only pair and stop carry a code, so only those two go through the attempt limit.
		switch (request.Op)
		{
			case "status":
				return new IpcResponse
				{
					Enrolled = _tokens.IsEnrolled,
					ChildName = _tokens.ChildName,
					DeviceId = _tokens.DeviceId,
					LastCheckInUtc = _policies.LastUpdated?.ToUniversalTime(),
					ServiceVersion = _version,
				};
			case "policy":
				return new IpcResponse { Policy = _policies.Current };
			case "events":
				return new IpcResponse { Events = _events.Recent.ToList() };
			case "pair":
				return await PairAsync(request.Code, source, ct).ConfigureAwait(false);
			case "stop":
				return await StopAsync(request.Code, source, ct).ConfigureAwait(false);
			default:
				return new IpcResponse { Ok = false, Message = "Unknown request." };
		}
	}

	private async Task<IpcResponse> PairAsync(string? code, string source, CancellationToken ct)
	{
		// The limit is checked before the code format, so malformed codes also use up attempts.
		if (!AllowAttempt(source))
			return new IpcResponse { Ok = false, Message = "Too many attempts. Wait a minute and try again." };
		if (code is null || !Regex.IsMatch(code, "^[0-9]{6}$"))
			return new IpcResponse { Ok = false, Message = "Enter the 6-digit code from the parent portal." };
		// A device that is already enrolled is refused before the API is called, so no enrolment
		// code is consumed.
		if (_tokens.IsEnrolled)
			return new IpcResponse { Ok = false, Message = "This device is already paired." };

		try
		{
			var result = await _api.EnrollAsync(code, ct).ConfigureAwait(false);
			// Storing the token commits the enrolment; everything after this point is best effort
			// and no longer turns the result into a failure.
			_tokens.SetDeviceToken(result.DeviceToken, result.DeviceId, result.DohHostname, result.ChildName);
		}
		catch (ApiException ex)
		{
			_log.LogWarning(ex, "Pairing failed (trace {TraceId})", ex.TraceId);
			return new IpcResponse { Ok = false, Message = ex.Message };
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_log.LogError(ex, "Pairing failed unexpectedly");
			return new IpcResponse { Ok = false, Message = "Unexpected error - see Event Viewer for details." };
		}

		// Re-enrolling cancels any pending child stop (RFC §5.5 "returning
		// cancels"): drop the local marker so the watchdog reapplies protection.
		try { StopMarker.Clear(_log); } catch (Exception ex) { _log.LogWarning(ex, "Could not clear the stop marker"); }

		// A single post-pair attempt, same robustness as the poller: a failure
		// here must not misreport the already-committed enrolment.
		try { await _onPaired(ct).ConfigureAwait(false); }
		catch (Exception ex)
		{
			_log.LogWarning(ex, "Post-pair policy/DNS apply failed - the next poll will retry");
		}
		// Success sends no message; the child name confirms which child the device is now paired
		// to.
		return new IpcResponse { ChildName = _tokens.ChildName };
	}

	private async Task<IpcResponse> StopAsync(string? code, string source, CancellationToken ct)
	{
		if (!AllowAttempt(source))
			return new IpcResponse { Ok = false, Message = "Too many attempts. Wait a minute and try again." };
		// An unenrolled device returns an empty success without checking the code or calling the
		// API.
		if (!_tokens.IsEnrolled)
		{
			// Nothing to stop. No information about token validity anyway.
			return new IpcResponse();
		}

		// When the cached policy says tamper protection is OFF, confirm it with
		// a fresh fetch; only then is no code needed. If the refresh fails,
		// keep protection on: never make it easier to stop while offline.
		var protectionEnforced = true;
		// Only an explicit false triggers the refresh. A missing policy or a null flag keeps
		// protectionEnforced true, so the code is required.
		if (_policies.Current?.TamperProtectionEnabled == false)
		{
			try
			{
				var fresh = await _api.FetchPolicyAsync(ct).ConfigureAwait(false);
				_policies.Set(fresh);
				protectionEnforced = fresh.TamperProtectionEnabled;
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				_log.LogWarning(ex, "Could not confirm tamper protection is off - keeping protection on");
				return new IpcResponse { Ok = false, Message = StopMessages.For(StopCheck.Offline) };
			}
		}

		if (protectionEnforced)
		{
			// A null code is sent as an empty string, and the API decides whether it is valid. Any
			// result other than Ok stops here, before the stop callback runs.
			var check = await _api.VerifyStopCodeAsync(code ?? string.Empty, ct).ConfigureAwait(false);
			if (check != StopCheck.Ok)
			{
				return new IpcResponse
				{
					Ok = false,
					Message = StopMessages.For(check),
				};
			}
		}

		try
		{
			await _onStopped(ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_log.LogError(ex, "Stopping protection failed");
			return new IpcResponse { Ok = false, Message = "Could not stop protection - see Event Viewer for details." };
		}
		return new IpcResponse();
	}

	/// <summary>Throttles per caller. Action-carrying requests only — status is cheap local state and not limited.</summary>
	private bool AllowAttempt(string source)
	{
		lock (_attempts)
		{
			var now = _now();
			if (!_attempts.TryGetValue(source, out var queue))
				_attempts[source] = queue = new Queue<DateTimeOffset>();
			// Entries at least a minute old drop off. For example, five attempts at 0 to 4 s block
			// a sixth at 30 s; at 60 s the first entry expires and one more is allowed. Rejected
			// attempts are not recorded.
			while (queue.Count > 0 && now - queue.Peek() >= TimeSpan.FromMinutes(1))
				queue.Dequeue();
			if (queue.Count >= AttemptsPerMinute)
				return false;
			queue.Enqueue(now);
			return true;
		}
	}
}
