using Microsoft.Extensions.Logging;

namespace Shield.Core.Services;

/// <summary>The child-requested stop marker; re-enrolling clears it so protection is reapplied.</summary>
public static class StopMarker
{
    private const string FileName = "stop.marker";

    /// <summary>Deletes the marker; a no-op when it is absent.</summary>
    public static void Clear(ILogger log) => MarkerFile.Clear(FileName, log);
}

/// <summary>Set when the installer stops Shield, so the service does not count it as tampering.</summary>
public static class InstallerStopMarker
{
    private const string FileName = "installer-stop.marker";

    /// <summary>Writes the current UTC time to the marker; throws when it can't.</summary>
    public static void Set(ILogger log)
    {
        var dir = ShieldDataDirectory.EnsureSecure(log)
            ?? throw new IOException("The Shield data folder is not available.");
        File.WriteAllText(Path.Combine(dir, FileName), DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>Like <see cref="Set"/>, but a failure is only logged.</summary>
    public static void TrySet(ILoggerFactory loggers)
    {
        var log = loggers.CreateLogger(nameof(InstallerStopMarker));
        try
        {
            Set(log);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "InstallerStopMarker: could not set the marker");
        }
    }

    /// <summary>Deletes the marker; a no-op when it is absent.</summary>
    public static void Clear(ILogger log) => MarkerFile.Clear(FileName, log);
}

internal static class MarkerFile
{
    public static void Clear(string fileName, ILogger log)
    {
        var dir = ShieldDataDirectory.EnsureSecure(log);
        // File.Delete does nothing for a file that does not exist.
        if (dir is not null) File.Delete(Path.Combine(dir, fileName));
    }
}
