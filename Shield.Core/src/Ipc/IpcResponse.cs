namespace Shield.Core.Ipc;

using Shield.Core.Models;
using Shield.Core.Services;

/// <summary>
/// Service-local snapshot shipped back to a connecting client. Includes
/// enrollment state, the currently applied locked policy, and the Service's
/// own binary version. Useful for tray UI + "last seen" diagnostics without
/// requiring a network round-trip.
/// </summary>
public sealed record IpcResponse
{
    /// <summary>True when the handler completed normally. False = transport / serialization error.</summary>
    public bool Ok { get; init; } = true;

    /// <summary>Human-readable message, e.g. error reason.</summary>
    public string? Message { get; init; }

    /// <summary>True if the Service has a valid enroll blob (i.e. a parent is paired).</summary>
    public bool? Enrolled { get; init; }

    /// <summary>Child display name persisted at enrollment. Null when not enrolled.</summary>
    public string? ChildName { get; init; }

    /// <summary>Device id assigned to this Service. Null when not enrolled.</summary>
    public Guid? DeviceId { get; init; }

    /// <summary>UTC timestamp of the last successful policy / heartbeat round-trip. Used by the tray for the "last seen" line.</summary>
    public DateTimeOffset? LastCheckInUtc { get; init; }

    /// <summary>Service binary semver — lets the tray display parity with web / installer releases.</summary>
    public string? ServiceVersion { get; init; }

    /// <summary>Last applied policy, or null when no policy blob has been received yet.</summary>
    public Policy? Policy { get; init; }

    /// <summary>
    /// Read-only snapshot of the Service-local "recent decisions" ring
    /// buffer. Populated only when the request asked for events (op
    /// <c>events</c>) so the tray can poll
    /// cheaply on a tight cadence without forcing every STATUS caller to
    /// drag the buffer across the pipe. Null when not requested or when
    /// the IPC server has no recent-events source wired (test path).
    /// </summary>
    public IReadOnlyList<RecentEvent>? Events { get; init; }
}
