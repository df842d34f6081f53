namespace TorveTra.Core;

/// <summary>When a newer build is put before the user on its own.</summary>
public static class UpdateAnnouncement
{
    /// <summary>How long a shown critical update waits before it is shown again.</summary>
    public static readonly TimeSpan CriticalAgain = TimeSpan.FromDays(1);

    /// <summary>
    /// An ordinary build is announced once, at the first check of a launch; a critical one at the
    /// first check of each launch and then once a day while it stays uninstalled.
    /// </summary>
    public static bool ShouldAnnounce(string key, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? shown, bool firstCheckSinceLaunch, DateTimeOffset now)
    {
        if (!critical)
            return firstCheckSinceLaunch && announced != key;
        return firstCheckSinceLaunch
            || shown is not { } last || last.Version != key
            || now - last.Date >= CriticalAgain || now < last.Date;
    }
}
