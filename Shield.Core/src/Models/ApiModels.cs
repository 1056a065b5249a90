namespace Shield.Core.Models;

/// <summary>Body for POST device/enroll; the pairing code is consumed by the server.</summary>
public sealed record EnrollRequest
{
    public string PairingCode { get; init; } = string.Empty;
    public string DeviceFingerprint { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string OsVersion { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
}

/// <summary>The server's acknowledgement of an activity batch: how many events it accepted.</summary>
public sealed record ActivityBatchResponse
{
    public int Accepted { get; init; }
}

public sealed record AntiUninstallPinRequest(string Pin);

public sealed record OverrideCodeRequest(string Code);

/// <summary>
/// Error body the API sends with a failure status; the first of Message, Detail and Title that is
/// present becomes the ApiException's message.
/// </summary>
public sealed record ApiErrorBody
{
    public string? Message { get; init; }
    public string? Detail { get; init; }
    public string? Title { get; init; }
    public string? TraceId { get; init; }
}
