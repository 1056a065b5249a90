// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), used off Windows only. Data is
// really encrypted, with AES-GCM under a key kept in a file on this machine (SHIELD_DPAPI_KEY, by
// default in the temp folder); a blob that does not unwrap throws CryptographicException, as
// DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(MachineKey(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize),
            AssociatedData(optionalEntropy, scope));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(MachineKey(), TagSize);
        // A wrong key, entropy or scope, or any changed byte, fails the tag check and throws.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) =>
        [(byte)scope, .. entropy ?? []];

    private static byte[] MachineKey()
    {
        var path = Environment.GetEnvironmentVariable("SHIELD_DPAPI_KEY")
            ?? Path.Combine(Path.GetTempPath(), "shield-dpapi.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew: when two processes race, the loser reads the winner's key.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                file.Write(key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
    }
}
