namespace TorveTra.Platform;

/// <summary>What the desktop around the app has installed.</summary>
public static class Desktop
{
    /// <summary>The full path of a program on PATH, or null when there is none.</summary>
    public static string? FindProgram(string name)
    {
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            string path = Path.Combine(folder, name);
            if (File.Exists(path) && (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0)
                return path;
        }
        return null;
    }
}
