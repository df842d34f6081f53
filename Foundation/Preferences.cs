using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorveTra.Core;
using TorveTra.Media;

namespace TorveTra.Foundation;

/// <summary>Light, dark, or whatever the desktop says.</summary>
public enum Appearance { System, Light, Dark }

/// <summary>
/// The app's own settings, shared by every window, kept as JSON in the settings folder and
/// written again on every change.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged
{
    static Preferences? s_shared;

    /// <summary>The settings of this run, read from <see cref="FilePath"/> on first use.</summary>
    public static Preferences Shared => s_shared ??= Load(Path.Combine(AppInfo.SettingsFolder, "settings.json"));

    /// <summary>Where these settings are kept; null for ones that are never written.</summary>
    [JsonIgnore]
    public string? FilePath { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Settings read from a file; a missing or unreadable file gives the defaults.</summary>
    public static Preferences Load(string path)
    {
        Preferences? read = null;
        try
        {
            if (File.Exists(path)) read = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write(e, "preferences");
        }
        read ??= new Preferences();
        read.FilePath = path;
        return read;
    }

    /// <summary>Says that <paramref name="name"/> changed, and writes the settings.</summary>
    public void Changed(string name)
    {
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    void Save()
    {
        if (FilePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath + ".new", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(FilePath + ".new", FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write(e, "preferences");
        }
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    // General

    public Appearance Appearance { get; set => Set(ref field, value); }

    /// <summary>The interface language's code; null to follow the desktop.</summary>
    public string? Language { get; set => Set(ref field, value); }

    public bool CheckForUpdates { get; set => Set(ref field, value); } = true;

    public bool CountInstallation { get; set => Set(ref field, value); } = true;

    /// <summary>The day of the last install count that went through, as yyyy-MM-dd.</summary>
    public string? InstallCountDay { get; set => Set(ref field, value); }

    public bool HasCompletedWelcome { get; set => Set(ref field, value); }

    // Recording

    public bool SystemAudio { get; set => Set(ref field, value); } = true;

    public bool Microphone { get; set => Set(ref field, value); } = true;

    public bool Camera { get; set => Set(ref field, value); }

    public string? MicrophoneDevice { get; set => Set(ref field, value); }

    public string? CameraDevice { get; set => Set(ref field, value); }

    public bool RecordTyping { get; set => Set(ref field, value); } = true;

    public bool RecordShortcuts { get; set => Set(ref field, value); } = true;

    /// <summary>Seconds counted down before a recording starts.</summary>
    public int Countdown { get; set => Set(ref field, value); } = 3;

    public bool HideControlBar { get; set => Set(ref field, value); }

    /// <summary>Frames per second by display ("WxH+X+Y", "window", or "default" for any).</summary>
    public Dictionary<string, int> DisplayFrameRates { get; set; } = new();

    // Sounds

    /// <summary>The built-in click sound's key; null for the standard one.</summary>
    public string? ClickSound { get; set => Set(ref field, value); }

    public string? TypingSound { get; set => Set(ref field, value); }

    [JsonIgnore]
    public ClickSound ClickSoundChoice => BuiltInSounds.Choice<ClickSound>(ClickSound);

    [JsonIgnore]
    public TypingSound TypingSoundChoice => BuiltInSounds.Choice<TypingSound>(TypingSound);

    public string? CustomClickSound { get; set => Set(ref field, value); }

    public string? CustomClickSoundName { get; set => Set(ref field, value); }

    public string? CustomTypingSound { get; set => Set(ref field, value); }

    public string? CustomTypingSoundName { get; set => Set(ref field, value); }

    // Captions

    public string? CaptionModel { get; set => Set(ref field, value); }

    /// <summary>The language captions are made in; null to follow the interface.</summary>
    public string? CaptionLanguage { get; set => Set(ref field, value); }

    // Storage

    /// <summary>The chosen projects folder; null for the standard one.</summary>
    public string? ProjectsFolder { get; set => Set(ref field, value); }

    public string? ExportFolder { get; set => Set(ref field, value); }

    /// <summary>The editor's side panel page last shown.</summary>
    public string InspectorPage { get; set => Set(ref field, value); } = "look";

    [JsonIgnore]
    public string ProjectsPath => string.IsNullOrEmpty(ProjectsFolder) ? AppInfo.DefaultProjectsFolder : ProjectsFolder;

    [JsonIgnore]
    public string ExportPath => string.IsNullOrEmpty(ExportFolder) ? AppInfo.DefaultExportFolder : ExportFolder;

    // New projects

    /// <summary>The style new projects start from, as JSON; null for the standard look.</summary>
    public string? NewProjectStyleJson { get; set => Set(ref field, value); }

    [JsonIgnore]
    public ProjectStyle NewProjectStyle
    {
        get => NewProjectStyleJson is { } json ? Core.NewProjectStyle.FromJson(json) ?? new ProjectStyle() : new ProjectStyle();
        set => NewProjectStyleJson = ProjectJson.Serialize(Core.NewProjectStyle.Cleaned(value), indented: false);
    }
}
