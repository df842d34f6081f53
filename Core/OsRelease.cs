namespace TorveTra.Core;

/// <summary>The distribution this runs on, as <c>/etc/os-release</c> names it.</summary>
public static class OsRelease
{
    /// <summary>The pretty name ("Debian GNU/Linux 13 (trixie)"), or "Linux" when there is none.</summary>
    public static string Current()
    {
        try
        {
            foreach (string line in File.ReadLines("/etc/os-release"))
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    return line["PRETTY_NAME=".Length..].Trim().Trim('"', '\'');
        }
        catch (Exception) { }
        return "Linux";
    }
}
