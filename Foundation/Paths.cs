namespace TorveTra.Foundation;

/// <summary>Where the app keeps its own small files.</summary>
public static class Paths
{
    /// <summary>A file in the settings folder.</summary>
    public static string Path(string name) => System.IO.Path.Combine(AppInfo.SettingsFolder, name);
}
