namespace TorveTra.Core;

/// <summary>
/// The words the logic layer puts into a project. The app sets them in its own language
/// at start (Localization.Apply); these are what they read until then.
/// </summary>
public static class CoreText
{
    public static string YourTitle { get; set; } = "Your title";
    public static string RoleOrCompany { get; set; } = "Role or company";
    public static string ClickHere { get; set; } = "Click here";
    public static string Introduction { get; set; } = "Introduction";
    public static string Untitled { get; set; } = "Untitled";
    public static string ThanksForWatching { get; set; } = "Thanks for watching";
    public static string Vertical { get; set; } = "Vertical";
    public static string YouTubeFewChapters { get; set; } = "YouTube needs at least three chapters.";
    public static string YouTubeShortChapters { get; set; } = "YouTube needs each chapter to be at least 10 seconds long.";
    public static string RecordingName { get; set; } = "Recording {0}";
}
