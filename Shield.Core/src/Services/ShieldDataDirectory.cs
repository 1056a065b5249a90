using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Shield.Core.Services;

/// <summary>
/// The data folder every store and marker lives in: <c>%ProgramData%\Shield</c>, readable and
/// writable by LocalSystem and Administrators only.
/// </summary>
internal static class ShieldDataDirectory
{
    /// <summary>
    /// Creates the folder if needed and, on Windows, sets its ACL to LocalSystem and Administrators
    /// with full control and no inherited entries. Returns the folder, or null (logged) on any
    /// failure, so callers fall back to not persisting.
    /// </summary>
    public static string? EnsureSecure(ILogger log)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                "Shield");
            var info = Directory.CreateDirectory(dir);
            if (OperatingSystem.IsWindows())
            {
                var security = new DirectorySecurity();
                // Protected with no inherited entries: only the two rules below apply.
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }
                info.SetAccessControl(security);
            }
            return dir;
        }
        catch (Exception ex)
        {
            log.LogError(ex, "ShieldDataDirectory: could not prepare the data folder");
            return null;
        }
    }
}
