using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace Shield.Core.Ipc;

/// <summary>
/// Client side of the IPC protocol. Each call opens a fresh pipe connection,
/// checks that the server is the service, exchanges one JSON message, and
/// disconnects. The whole call is bounded by <see cref="IpcProtocol.Timeout"/>.
/// </summary>
public sealed class IpcClient
{
	private readonly string _name;

	public IpcClient(string name = IpcProtocol.PipeName) => _name = name;

	public async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken ct = default)
	{
		// One linked budget covers connect, the ownership check, the write and the read, so a
		// server that never answers fails within IpcProtocol.Timeout and does not hang the caller.
		using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
		budget.CancelAfter(IpcProtocol.Timeout);
		var token = budget.Token;

		// The trailing newline ends the request; the server reads only up to the first newline and
		// treats anything longer than MaxRequestBytes as invalid.
		var payload = JsonSerializer.Serialize(request, IpcProtocol.Json) + "\n";
		var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
		byte[] response;
		await using (var pipe = new NamedPipeClientStream(
			".", _name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.None))
		{
			await pipe.ConnectAsync(token).ConfigureAwait(false);
			// The owner check runs before any bytes are written, so a pair or stop code never
			// reaches a pipe that fails it.
			EnsureServerIsTheService(pipe);
			await pipe.WriteAsync(bytes, token).ConfigureAwait(false);
			await pipe.FlushAsync(token).ConfigureAwait(false);
			using var buf = new MemoryStream();
			var tmp = new byte[4096];
			int n;
			// Reads until end of stream; the server disposes its end after sending one response,
			// which ends this loop.
			while ((n = await pipe.ReadAsync(tmp, token).ConfigureAwait(false)) > 0)
			{
				buf.Write(tmp, 0, n);
			}
			response = buf.ToArray();
		}
		var text = System.Text.Encoding.UTF8.GetString(response);
		// Only the first line is parsed, matching the one-response-line wire format.
		var line = text.IndexOf('\n');
		if (line >= 0) text = text[..line];
		return JsonSerializer.Deserialize<IpcResponse>(text, IpcProtocol.Json)
			?? throw new IpcUnavailableException("Service returned no response.");
	}

	/// <summary>
	/// The handshake user-launched commands (pair/stop) need before handing a
	/// code to the service: the pipe must be owned by LocalSystem, so an admin
	/// process squatting the well-known name (a decoy) cannot intercept a stop
	/// code and reply "protection stopped". No-op off Windows.
	/// </summary>
	private static void EnsureServerIsTheService(NamedPipeClientStream pipe)
	{
		if (!OperatingSystem.IsWindows()) return;

		SecurityIdentifier? owner;
		try
		{
			owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
		}
		catch (Exception ex)
		{
			throw new IpcUnavailableException("Could not identify the pipe server.", ex);
		}

		if (owner is null || !owner.IsWellKnown(WellKnownSidType.LocalSystemSid))
			throw new IpcUnavailableException(
				"The pipe server is not the Shield service (pipe not owned by SYSTEM).", null);
	}
}
