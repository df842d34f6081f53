using TorveTra.Core;

namespace TorveTra.Foundation;

/// <summary>Clearing out the working area the app uses while it is open.</summary>
public static class Staging
{
    /// <summary>
    /// Removes what earlier runs of the app left behind in the staging folder: their export and caption work folders
    /// and any loose files. Recording folders are left in place.
    /// </summary>
    public static void Tidy()
    {
        try
        {
            if (!Directory.Exists(AppInfo.StagingFolder))
            {
                return;
            }
            foreach (var folder in Directory.GetDirectories(AppInfo.StagingFolder))
            {
                var name = Path.GetFileName(folder);
                if (name.StartsWith("export-", StringComparison.Ordinal) ||
                    name.StartsWith("captions-", StringComparison.Ordinal))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
            foreach (var file in Directory.GetFiles(AppInfo.StagingFolder))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder locked at this moment is left for the next start to deal with, since the same check runs then.
        }
    }

    /// <summary>Recording folders that hold a recording but no saved project, left behind by a run that did not finish.</summary>
    public static List<string> Interrupted()
    {
        try
        {
            if (!Directory.Exists(AppInfo.StagingFolder))
            {
                return new List<string>();
            }
            return Directory.GetDirectories(AppInfo.StagingFolder, "*.torvetra")
                .Where(path => File.Exists(Path.Combine(path, "recording.mkv")) &&
                               !File.Exists(Path.Combine(path, "project.json")))
                .ToList();
        }
        catch (IOException)
        {
            return new List<string>();
        }
    }
}
