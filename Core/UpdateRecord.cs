using System.Text.Json;

namespace TorveTra.Core;

/// <summary>
/// State of the update check that should survive a closed session: when the
/// catalog was last asked, which newer release has been reported already, and
/// which critical announcement the user has been shown.
/// </summary>
public sealed class UpdateRecord
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTimeOffset? LastCheck { get; set; }

    /// <summary>The newer version already reported to the user.</summary>
    public string? AnnouncedVersion { get; set; }

    public string? CriticalAlertVersion { get; set; }
    public DateTimeOffset? CriticalAlertDate { get; set; }

    /// <summary>Where the version available to install was found, if any.</summary>
    public string? AvailableManifest { get; set; }

    /// <summary>Reads the record, returning a fresh one if the file is missing or unreadable.</summary>
    public static UpdateRecord Load(string path)
    {
        try
        {
            return !File.Exists(path)
                ? new UpdateRecord()
                : JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(path), Json) ?? new UpdateRecord();
        }
        catch (Exception) { return new UpdateRecord(); }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception) { }
    }
}
