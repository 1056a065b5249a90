namespace Shield.Core.Models;

/// <summary>
/// Friendly copy for the kid-facing Stop Code result and dialog error line, so a kid never
/// sees a raw backend string. Pure data, no platform dependency.
/// </summary>
public static class StopMessages
{
    /// <summary>
    /// Every StopCheck a kid can hit should have an entry here; an unlisted one shows the offline
    /// text.
    /// </summary>
    public static readonly IReadOnlyDictionary<StopCheck, string> Map = new Dictionary<StopCheck, string>
    {
        [StopCheck.Invalid] = "Enter the 6-digit code from your parent, or the 4-digit PIN.",
        [StopCheck.Incorrect] = "That code or PIN is wrong, already used, or expired. Ask your parent for a new code.",
        [StopCheck.RateLimited] = "Too many tries. Wait a few minutes and try again.",
        [StopCheck.Offline] = "Can't check right now. Connect to the internet and try again.",
    };

    /// <summary>
    /// Any value missing from Map falls back to the offline message, so a kid always gets friendly
    /// text. This relies on Map keeping an Offline entry; without it the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public static string For(StopCheck c) => Map.TryGetValue(c, out var s) ? s : Map[StopCheck.Offline];
}
