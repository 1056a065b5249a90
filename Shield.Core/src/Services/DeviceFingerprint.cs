using System.Security.Cryptography;
using System.Text;

namespace Shield.Core.Services;

/// <summary>
/// Produces a stable pseudonymous device fingerprint. Windows has no
/// equivalent of a hardware Android ID, so we SHA-256 a combination of the
/// machine name and the user's domain name with a fixed suffix.
/// </summary>
internal static class DeviceFingerprint
{
    public static string Generate()
    {
        // The value stays the same only while the machine name and the user's domain name stay the
        // same; renaming the machine produces a different fingerprint.
        var seed = $"{Environment.MachineName}|{Environment.UserDomainName}";
        // Changing the fixed suffix changes every fingerprint the agent produces.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed + "|shield.windows.v1"));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
