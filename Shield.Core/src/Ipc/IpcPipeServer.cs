using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Shield.Core.Ipc;

/// <summary>
/// The service's named-pipe server. Accepts concurrently: each connection
/// gets its own short-lived task, and accepting resumes immediately, so a
/// slow or stuck caller never blocks other connections. The pipe DACL gives
/// SYSTEM and local Administrators full control and local users read/write;
/// requests are dispatched to <see cref="IpcHandler"/>.
/// </summary>
public sealed class IpcPipeServer
{
	private readonly string _name;
	private readonly IpcHandler _handler;
	private readonly ILogger _log;
	private int _live;

	public IpcPipeServer(string name, IpcHandler handler, ILogger log)
	{
		_name = name;
		_handler = handler;
		_log = log;
	}

	/// <summary>When no instance is live, the new one must be the first on the
	/// name, so creation fails if another process already holds the well-known name.</summary>
	private NamedPipeServerStream Create()
	{
		var options = PipeOptions.Asynchronous;
		// With no live instance, FirstPipeInstance makes creation fail if another process already
		// owns the name, instead of joining its instances.
		if (Volatile.Read(ref _live) == 0) options |= PipeOptions.FirstPipeInstance;
		var pipe = CreateWith(options);
		// The count is raised only after creation succeeds, so a failed create never leaves the
		// counter off by one.
		Interlocked.Increment(ref _live);
		return pipe;
	}

	private void Release(NamedPipeServerStream pipe)
	{
		pipe.Dispose();
		Interlocked.Decrement(ref _live);
	}

	public async Task RunAsync(CancellationToken ct)
	{
		_log.LogInformation("IPC pipe server listening on {Pipe}", _name);
		while (!ct.IsCancellationRequested)
		{
			NamedPipeServerStream? pipe = null;
			try
			{
				pipe = Create();
				await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
				// Serve in the background and keep accepting - concurrency is
				// the point: a stalled request must not block the next one.
				var connection = pipe;
				// Clearing pipe hands ownership to ServeAsync; the catch blocks below then cannot
				// release a connection that ServeAsync will release itself.
				pipe = null;
				// CancellationToken.None ensures the task always starts, so ServeAsync's finally
				// always runs Release and keeps _live balanced.
				_ = Task.Run(() => ServeAsync(connection, ct), CancellationToken.None);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				if (pipe is not null) Release(pipe);
				break;
			}
			catch (Exception ex)
			{
				if (pipe is not null) Release(pipe);
				_log.LogWarning(ex, "IPC accept failed - retrying (if the pipe name is held by another process this is squatting)");
				// Don't spin if Accept keeps failing (e.g. the pipe name is
				// already taken by something else).
				try { await Task.Delay(500, ct).ConfigureAwait(false); }
				catch (OperationCanceledException) { break; }
			}
		}
	}

	/// <summary>
	/// On Windows the pipe is owned by SYSTEM, with explicit DACL entries for
	/// SYSTEM, local Administrators and local users.
	/// Non-Windows (unit tests/dev): the default ACL.
	/// </summary>
	private NamedPipeServerStream CreateWith(PipeOptions options)
	{
		if (OperatingSystem.IsWindows())
		{
			var security = new PipeSecurity();
			// A SYSTEM owner is what IpcClient checks before it sends a code.
			security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
			security.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				PipeAccessRights.FullControl,
				AccessControlType.Allow));
			security.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
				PipeAccessRights.FullControl,
				AccessControlType.Allow));
			// Local users get read/write but not FullControl, so they can exchange messages
			// without changing the pipe's security.
			security.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
				PipeAccessRights.ReadWrite,
				AccessControlType.Allow));
			return NamedPipeServerStreamAcl.Create(
				_name,
				PipeDirection.InOut,
				NamedPipeServerStream.MaxAllowedServerInstances,
				PipeTransmissionMode.Byte,
				options,
				inBufferSize: 0,
				outBufferSize: 0,
				security,
				HandleInheritability.None,
				additionalAccessRights: 0);
		}
		// Off Windows (dev/unit tests): the default ACL.
		return new NamedPipeServerStream(
			_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
			PipeTransmissionMode.Byte, options);
	}

	private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stop)
	{
		try
		{
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
			// One deadline for the whole request: reading the request line AND
			// handling it (which may call the API) share it, so a silent
			// connection or a slow call can't hold the connection.
			cts.CancelAfter(IpcProtocol.Timeout);
			var ct = cts.Token;
			// A null line, meaning nothing was read or the size limit was hit, gets an error
			// response instead of reaching the handler.
			var line = await ReadLineAsync(pipe, ct).ConfigureAwait(false);
			IpcResponse response;
			if (line is null)
			{
				response = new IpcResponse { Ok = false, Message = "Request too large or empty." };
			}
			else
			{
				IpcRequest? request = null;
				try
				{
					request = JsonSerializer.Deserialize<IpcRequest>(line, IpcProtocol.Json);
				}
				catch (JsonException)
				{
				}
				// Invalid JSON and a JSON null both come out as a null request and get the same
				// reply.
				response = request is null
					? new IpcResponse { Ok = false, Message = "Malformed request." }
					: await _handler.HandleAsync(request, Source(pipe), ct).ConfigureAwait(false);
			}

			var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, IpcProtocol.Json) + "\n");
			await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
			await pipe.FlushAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "IPC request failed");
		}
		finally
		{
			Release(pipe);
		}
	}

	/// <summary>
	/// Who is on the pipe — the caller's user name. Falls back to "local" off
	/// Windows or when the name cannot be read.
	/// </summary>
	private static string Source(NamedPipeServerStream pipe)
	{
		if (OperatingSystem.IsWindows())
		{
			try
			{
				// This user name is the key for the attempt limit in IpcHandler.
				return pipe.GetImpersonationUserName();
			}
			catch
			{
			}
		}
		// All callers that reach this fallback share one attempt window.
		return "local";
	}

	/// <summary>
	/// Buffers until the first newline in the request. Returns null if the peer
	/// wrote nothing or produced an oversized request.
	/// </summary>
	private static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
	{
		// Fixed-size buffer: a request line is at most MaxRequestBytes including the newline.
		var buf = new byte[IpcProtocol.MaxRequestBytes];
		var total = 0;
		while (total < buf.Length)
		{
			var n = await s.ReadAsync(buf.AsMemory(total), ct).ConfigureAwait(false);
			if (n == 0) break;
			// Only the bytes just read are searched; earlier chunks have already been checked for
			// a newline.
			var newline = Array.IndexOf(buf, (byte)'\n', total, n);
			total += n;
			if (newline >= 0) return Encoding.UTF8.GetString(buf, 0, newline);
		}
		// Filling the buffer without a newline counts as oversized. For example, 4096 bytes with
		// no newline return null.
		if (total == 0 || total >= buf.Length) return null;
		// The peer closed before sending a newline; whatever it sent is still treated as the
		// request.
		return Encoding.UTF8.GetString(buf, 0, total);
	}
}
