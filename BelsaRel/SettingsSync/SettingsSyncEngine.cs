/*
 * Keeps an app's settings in one JSON file in a folder the user chose (one that a sync service
 * carries between computers), and the computer's own settings in step with it. Each setting is
 * written with the time it last changed, and the newest change wins, setting by setting. What
 * this computer last agreed with the folder is kept in the settings folder, so a change made on
 * either side since then can be told apart from one that came from the other.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>The sync state as the settings card shows it.</summary>
public sealed record SyncStatus(SyncStatusKind Kind, DateTimeOffset? LastSynced = null);

/// <summary>
/// One synced setting: its key in the file, the name of the preference it follows, how it is
/// read as JSON, and how a value from the file is applied (false, or an ArgumentException,
/// when the value is refused).
/// </summary>
public sealed record SyncSetting(string Key, string Name, Func<JsonNode?> Read, Func<JsonNode?, bool> Write,
    SyncScope Scope = SyncScope.Shared)
{
    public static SyncSetting Bool(string key, string name, Func<bool> get, Action<bool> set, SyncScope scope = SyncScope.Shared) =>
        new(key, name, () => JsonValue.Create(get()), node => Take(node, (bool v) => set(v)), scope);

    public static SyncSetting Int(string key, string name, Func<int> get, Action<int> set, SyncScope scope = SyncScope.Shared) =>
        new(key, name, () => JsonValue.Create(get()), node => Take(node, (int v) => set(v)), scope);

    /// <summary>A text setting; <paramref name="none"/>, when given, is what an unset value is written as.</summary>
    public static SyncSetting String(string key, string name, Func<string?> get, Action<string> set,
        string? none = null, SyncScope scope = SyncScope.Shared) =>
        new(key, name, () => get() is { } v ? JsonValue.Create(v) : none is null ? null : JsonValue.Create(none),
            node => Take(node, (string v) => set(v == none ? null! : v)), scope);

    /// <summary>A choice written as one of the given words.</summary>
    public static SyncSetting Choice<T>(string key, string name, Func<T> get, Action<T> set, (string Word, T Value)[] choices,
        SyncScope scope = SyncScope.Shared) where T : struct =>
        new(key, name, () => JsonValue.Create(choices.First(c => EqualityComparer<T>.Default.Equals(c.Value, get())).Word),
            node => Take(node, (string word) => set(choices.Any(c => c.Word == word)
                ? choices.First(c => c.Word == word).Value : throw new ArgumentException(null, nameof(word)))), scope);

    public static SyncSetting Json(string key, string name, Func<JsonNode?> get, Func<JsonNode?, bool> set,
        SyncScope scope = SyncScope.Shared) => new(key, name, get, set, scope);

    static bool Take<T>(JsonNode? node, Action<T> set)
    {
        if (node is not JsonValue value || !value.TryGetValue(out T? v))
            return false;
        set(v);
        return true;
    }
}

/// <summary>The folders the sync offers and shows.</summary>
public static class SettingsSyncFolders
{
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A folder path with the home folder shown as ~.</summary>
    public static string Display(string folder) =>
        Home.Length > 0 && folder.StartsWith(Home, StringComparison.Ordinal) ? "~" + folder[Home.Length..] : folder;

    /// <summary>Where the folder picker starts: a sync service's folder when there is one, else home.</summary>
    public static string Suggested() =>
        new[] { "Nextcloud", "Dropbox", "OneDrive" }.Select(n => Path.Combine(Home, n)).FirstOrDefault(Directory.Exists) ?? Home;
}

/// <summary>Syncs a list of settings through a file in a chosen folder.</summary>
public sealed class SettingsSyncEngine : IDisposable
{
    const int Format = 1;

    readonly string _app;
    readonly string _version;
    readonly string _statePath;
    readonly IReadOnlyList<SyncSetting> _settings;
    readonly Action<Action> _post;
    readonly object _lock = new();
    readonly Dictionary<string, DateTimeOffset> _changed = new();
    Timer? _timer;
    FileSystemWatcher? _watcher;
    State _state;

    public SettingsSyncEngine(string app, string version, string settingsFolder, IReadOnlyList<SyncSetting> settings,
        Action<Action>? post = null)
    {
        _app = app;
        _version = version;
        _statePath = Path.Combine(settingsFolder, "settings-sync.json");
        _settings = settings;
        _post = post ?? (a => a());
        _state = Read<State>(_statePath) ?? new State();
        Status = new SyncStatus(_state.Enabled ? SyncStatusKind.Waiting : SyncStatusKind.Off, _state.LastSynced);
    }

    /// <summary>Raised, on a worker thread, when <see cref="Status"/> changes.</summary>
    public event Action? StatusChanged;

    /// <summary>Raised after settings from the folder were applied here.</summary>
    public event Action? Applied;

    public bool Enabled => _state.Enabled;

    public string? Folder => _state.Folder;

    public SyncStatus Status { get; private set; }

    /// <summary>The file the settings are kept in, inside a chosen folder.</summary>
    public string FileIn(string folder) => Path.Combine(folder, _app + "-settings.json");

    public bool FolderHasFile(string folder) => File.Exists(FileIn(folder));

    /// <summary>Follows the preferences' changes: a change to a synced one is synced soon.</summary>
    public void Attach(INotifyPropertyChanged preferences) =>
        preferences.PropertyChanged += (_, e) =>
        {
            if (_settings.Any(s => s.Name == e.PropertyName))
                SettingChanged();
        };

    /// <summary>Something synced changed here; the folder hears of it shortly.</summary>
    public void SettingChanged()
    {
        lock (_lock)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (SyncSetting setting in _settings)
                if (!SameJson(setting.Read(), _state.Agreed.GetValueOrDefault(setting.Key)?.Value))
                    _changed.TryAdd(setting.Key, now);
        }
        CheckSoon();
    }

    /// <summary>Syncs now and then every few minutes, and whenever the folder's file changes.</summary>
    public void Start()
    {
        _timer ??= new Timer(_ => SyncNow(), null, TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(5));
        Watch();
    }

    public void CheckSoon() => _timer?.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(5));

    /// <summary>
    /// Acts on the folder the user chose: its settings are taken here, this computer's are
    /// written there, or, for <see cref="FolderAnswer.Neither"/>, nothing changes.
    /// </summary>
    public void Answer(string folder, FolderAnswer answer)
    {
        if (answer == FolderAnswer.Neither)
            return;
        lock (_lock)
        {
            _state = new State { Enabled = true, Folder = folder };
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (answer == FolderAnswer.UseThisComputersSettings || !FolderHasFile(folder))
                foreach (SyncSetting setting in _settings)
                    _changed[setting.Key] = now;
            Save(_statePath, _state);
        }
        Watch();
        SyncNow();
    }

    /// <summary>Stops syncing; the folder and its file stay as they are.</summary>
    public void TurnOff()
    {
        lock (_lock)
        {
            _state = new State();
            Save(_statePath, _state);
        }
        _watcher?.Dispose();
        _watcher = null;
        SetStatus(new SyncStatus(SyncStatusKind.Off));
    }

    /// <summary>Brings this computer and the folder in step: the newest change of each setting wins.</summary>
    public void SyncNow()
    {
        var apply = new List<(SyncSetting Setting, JsonNode? Value)>();
        lock (_lock)
        {
            if (!_state.Enabled || _state.Folder is not { } folder)
                return;
            if (!Directory.Exists(folder))
            {
                SetStatus(new SyncStatus(SyncStatusKind.Waiting, _state.LastSynced));
                return;
            }
            (SyncFile? file, SyncFileProblem problem) = ReadFile(FileIn(folder));
            if (problem != SyncFileProblem.None)
            {
                SetStatus(new SyncStatus(SyncStatusKind.Invalid, _state.LastSynced));
                return;
            }
            file ??= new SyncFile();
            bool written = false;
            foreach (SyncSetting setting in _settings)
            {
                Dictionary<string, Entry> section = file.Section(setting.Scope);
                Entry? there = section.GetValueOrDefault(setting.Key);
                bool changedHere = _changed.TryGetValue(setting.Key, out DateTimeOffset hereAt);
                bool changedThere = there is not null && there.Changed > (_state.Agreed.GetValueOrDefault(setting.Key)?.Changed ?? DateTimeOffset.MinValue);
                if (changedThere && (!changedHere || there!.Changed >= hereAt))
                {
                    apply.Add((setting, there!.Value));
                    _state.Agreed[setting.Key] = there!;
                }
                else if (changedHere || there is null)
                {
                    var entry = new Entry { Value = setting.Read(), Changed = changedHere ? hereAt : DateTimeOffset.UtcNow };
                    section[setting.Key] = entry;
                    _state.Agreed[setting.Key] = entry;
                    written = true;
                }
            }
            _changed.Clear();
            if (written)
            {
                file.App = _app;
                file.Format = Format;
                file.Version = _version;
                Save(FileIn(folder), file);
            }
            _state.LastSynced = DateTimeOffset.UtcNow;
            Save(_statePath, _state);
        }
        if (apply.Count > 0)
            _post(() =>
            {
                foreach (var (setting, value) in apply)
                {
                    try { setting.Write(value?.DeepClone()); }
                    catch (ArgumentException) { }
                }
                // What was applied is what this computer now agrees with, not a change of its own.
                lock (_lock) _changed.Clear();
                Applied?.Invoke();
            });
        SetStatus(new SyncStatus(SyncStatusKind.Synced, _state.LastSynced));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _watcher?.Dispose();
        _watcher = null;
    }

    void Watch()
    {
        _watcher?.Dispose();
        _watcher = null;
        if (_timer is null || _state.Folder is not { } folder || !Directory.Exists(folder))
            return;
        _watcher = new FileSystemWatcher(folder, Path.GetFileName(FileIn(folder)));
        _watcher.Changed += (_, _) => CheckSoon();
        _watcher.Created += (_, _) => CheckSoon();
        _watcher.Renamed += (_, _) => CheckSoon();
        _watcher.EnableRaisingEvents = true;
    }

    void SetStatus(SyncStatus status)
    {
        if (status == Status)
            return;
        Status = status;
        StatusChanged?.Invoke();
    }

    (SyncFile?, SyncFileProblem) ReadFile(string path)
    {
        if (!File.Exists(path))
            return (null, SyncFileProblem.None);
        SyncFile? file;
        try { file = JsonSerializer.Deserialize<SyncFile>(File.ReadAllText(path)); }
        catch (JsonException) { return (null, SyncFileProblem.InvalidJson); }
        catch (IOException) { return (null, SyncFileProblem.InvalidJson); }
        if (file is null)
            return (null, SyncFileProblem.InvalidJson);
        if (file.App != _app)
            return (null, SyncFileProblem.OtherApp);
        return file.Format > Format ? (null, SyncFileProblem.NewerFormat) : (file, SyncFileProblem.None);
    }

    static bool SameJson(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is JsonException or IOException) { return null; }
    }

    static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".new", JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".new", path, overwrite: true);
    }

    sealed class Entry
    {
        public JsonNode? Value { get; set; }
        public DateTimeOffset Changed { get; set; }
    }

    sealed class SyncFile
    {
        public string App { get; set; } = "";
        public int Format { get; set; }
        public string Version { get; set; } = "";
        public Dictionary<string, Entry> Settings { get; set; } = new();
        public Dictionary<string, Entry> Linux { get; set; } = new();

        /// <summary>Shared settings hold on every computer; system ones only on computers of this system.</summary>
        public Dictionary<string, Entry> Section(SyncScope scope) => scope == SyncScope.System ? Linux : Settings;
    }

    sealed class State
    {
        public bool Enabled { get; set; }
        public string? Folder { get; set; }
        public DateTimeOffset? LastSynced { get; set; }
        public Dictionary<string, Entry> Agreed { get; set; } = new();
    }
}
