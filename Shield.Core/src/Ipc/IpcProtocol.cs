using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shield.Core.Ipc;

/// <summary>
/// Constants and wire format for the named-pipe IPC channel between the
/// Shield service (SYSTEM) and interactive clients.
///
/// Wire format: one JSON request line <c>{"op","code"}</c> from client to
/// server, followed by one JSON response line <c>{"ok","message","childName"}</c>.
/// </summary>
public static class IpcProtocol
{
	/// <summary>
	/// Well-known pipe name. The real Windows pipe path is
	/// <c>\\.\pipe\ShieldChild</c> (clients connect with
	/// <c>NamedPipeClientStream(".", "ShieldChild")</c>).
	/// </summary>
	public const string PipeName = "ShieldChild";

	/// <summary>
	/// Guards against a peer streaming junk forever without ever sending a
	/// newline.
	/// </summary>
	public const int MaxRequestBytes = 4096;

	/// <summary>
	/// The shared request deadline. It also leaves room for the API
	/// round-trip the service makes while handling the request.
	/// </summary>
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Web defaults give camelCase names and case-insensitive reads. Null members are left out, so
	/// each response carries only the fields the handler set.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};
}

/// <summary>
/// Client to service: <c>op</c> is <c>status</c> | <c>policy</c> |
/// <c>events</c> | <c>stop</c> | <c>pair</c>; <c>code</c> is required for
/// <c>stop</c> and <c>pair</c>.
/// </summary>
public sealed record IpcRequest(string Op, string? Code = null);
