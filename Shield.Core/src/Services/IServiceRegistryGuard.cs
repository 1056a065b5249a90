namespace Shield.Core.Services;

/// <summary>
/// Pins the security-critical properties of the DoH service
/// registration (binaryPath, start type, obj account) right after enrollment
/// and verifies them on every reconcile tick. Anything but an exact match is
/// reported as Registry / ServiceTampered so parents can tell this apart
/// from generic service-stopped tampering.
/// </summary>
public interface IServiceRegistryGuard
{
    /// <summary>Capture the current SCM config as the trusted baseline.</summary>
    void CaptureBaseline();

    /// <summary>True iff current SCM config matches the captured baseline.</summary>
    bool VerifyUnchanged();
}
