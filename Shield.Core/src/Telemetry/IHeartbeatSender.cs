using Shield.Core.Models;

namespace Shield.Core.Telemetry;

/// <summary>
/// Wraps the heartbeat call so telemetry callers need not build the request themselves.
/// </summary>
public interface IHeartbeatSender
{
    /// <summary>
    /// Send a heartbeat and return the server's response.
    /// </summary>
    Task<HeartbeatResponse> SendAsync(CancellationToken ct = default);
}
