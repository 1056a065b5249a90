// Stand-in for the Windows registry (Microsoft.Win32.Registry), used off Windows only, with the
// members the product calls. Keys are folders and values are files holding the value's text,
// under SHIELD_REGISTRY_ROOT (by default "shield-registry" in the temp folder); HKLM is its
// "HKEY_LOCAL_MACHINE" folder. Key and value names are case-sensitive here.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(
        Environment.GetEnvironmentVariable("SHIELD_REGISTRY_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "shield-registry"),
        "HKEY_LOCAL_MACHINE"));
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    internal RegistryKey(string folder) => _folder = folder;

    /// <summary>The subkey, or null when it does not exist.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine([_folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    /// <summary>The value's text, or null when the value does not exist.</summary>
    public object? GetValue(string? name)
    {
        var file = Path.Combine(_folder, string.IsNullOrEmpty(name) ? "(Default)" : name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public void Dispose() { }
}
