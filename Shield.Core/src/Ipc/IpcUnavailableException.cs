namespace Shield.Core.Ipc;

/// <summary>Thrown by the UI-side IPC client when the service is not reachable.</summary>
public sealed class IpcUnavailableException : Exception
{
    /// <summary>
    /// Inner defaults to null so callers can throw without an underlying cause.
    /// </summary>
    public IpcUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
