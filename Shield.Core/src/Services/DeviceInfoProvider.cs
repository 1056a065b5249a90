using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Shield.Core.Services;

/// <summary>Reads what the installer recorded about this machine's enrollment.</summary>
[SupportedOSPlatform("windows")]
public static class DeviceInfoProvider
{
    private const string KeyPath = @"SOFTWARE\Shield";

    /// <summary>
    /// Reads <c>HKLM\SOFTWARE\Shield</c>: the string values ApiBaseUrl and DeviceId. True only when
    /// both are non-empty; false on any failure.
    /// </summary>
    public static bool TryReadEnrollment([NotNullWhen(true)] out string? server, out string? deviceId)
    {
        server = null;
        deviceId = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            server = key?.GetValue("ApiBaseUrl") as string;
            deviceId = key?.GetValue("DeviceId") as string;
            return !string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(deviceId);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
