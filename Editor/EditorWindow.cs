/*
 * Keeps one editor window per project folder in a static registry: Open normalises the path and
 * either raises the window already registered for it or loads the project and registers a new one,
 * and OnClosed removes the entry again. The window mirrors an EditorModel. UpdateTime refreshes
 * the time readout, play button and timeline, and UpdateActions rebuilds the action bar only when
 * a signature of the selection changes. Keyboard shortcuts, pickers and dialogs all call into that
 * model. Each export is a list of ExportJob values, and only one export runs at a time, guarded by
 * _exporter. Every job is encoded into a staged file on a background task, with progress posted to
 * the UI thread, and is then delivered by its own placement function.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Media;
using TorveTra.Projects;
using Orientation = Avalonia.Layout.Orientation;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>
/// An editor window: the one place a recording is cut, styled and
/// exported (§6.3). Handed a project path, it loads that project;
/// one window serves any number of projects, reusing an already-open
/// window for the same one (PRODUCT.md §6.3.12). It owns its model
/// and cannot see another window, so closing one can never touch
/// another (PRODUCT.md §12).
/// </summary>
public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Keyed by the project folder's full path as normalised in Open. Entries are added only after
    /// a successful load and removed in OnClosed, so a key maps to at most one window.
    /// </summary>
    private static readonly Dictionary<string, EditorWindow> s_open = [];

    /// <summary>
    /// Opens the editor on a project, loading it and showing a window,
    /// or reusing the window that already has it open.
    /// </summary>
    public static async void Open(string path)
    {
        // Trailing forward slashes are trimmed before GetFullPath, so "a/b/" and "a/b" give the
        // same registry key.
        path = System.IO.Path.GetFullPath(path.TrimEnd('/'));

        // A path naming the project.json file itself becomes its folder, so opening either the
        // folder or that file reaches the same window.
        if (System.IO.File.Exists(path) && System.IO.Path.GetFileName(path) == "project.json")
        {
            path = System.IO.Path.GetDirectoryName(path)!;
        }

        // A project already open is brought forward instead of being loaded a second time.
        if (s_open.TryGetValue(path, out EditorWindow? existing))
        {
            WindowHelpers.Present(existing);
            return;
        }

        // Only the listed exception kinds are caught and reported. Any other failure from loading
        // is not handled here.
        try
        {
            // The window is registered before Show, so a second Open for the same path made
            // meanwhile finds this window instead of creating another.
            EditorWindow window = new(ProjectStore.Load(path));
            s_open[path] = window;
            window.Show();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException
                                      or UnauthorizedAccessException)
        {
            // A project that cannot be opened says so, where it says.
            await MessageDialog.ShowAsync(WindowHelpers.Active, string.Format(Strings.Editor_CannotOpen,
                System.IO.Path.GetFileName(path), ex.Message), "Studio",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Saves every open project, for a safe quit (§6.9).</summary>
    public static void SaveAll()
    {
        // Iterates over a snapshot of the registry, so a change to it during a save cannot break
        // the enumeration.
        foreach (EditorWindow window in s_open.Values.ToList())
        {
            window._model.SaveNow();
        }
    }

    /// <summary>The projects that are open right now, for the recovery report.</summary>
    public static IReadOnlyCollection<EditorWindow> Windows => s_open.Values;

    private readonly EditorModel _model;
    private readonly Timeline _timeline;
    private readonly TextBlock _time;
    private readonly Button _play;
    private readonly StackPanel _actions;
    private readonly Border _note;
    private readonly Inspector _inspector;

    /// <summary>The renderer of an export in progress, while there is one.</summary>
    private Exporter? _exporter;

    /// <summary>What the actions bar was last built from, so a rebuild keeps its buttons.</summary>
    private string? _actionsSignature;

    /// <summary>How far the export now running has come, from its frames.</summary>
    private double _exportProgress;

    /// <summary>The bar that shows how far the export has come.</summary>
    public ProgressBar ExportBar { get; }

    /// <summary>The percentage shown beside the export bar.</summary>
    public TextBlock ExportPercent { get; }

    /// <summary>Whether an export is running now.</summary>
    public bool IsExporting => _exporter is not null;

    private EditorWindow(ProjectFile file)
    {
        _model = new EditorModel(file);
        Title = $"{file.Name} - TorveTra";
        Width = 1240;
        Height = 780;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        Border preview = new() { Background = Palette.Panel, Child = new PreviewView(_model) };
        _timeline = new Timeline(_model);
        _timeline.CalloutClicked += EditCalloutById;
        _timeline.BlurEditRequested += EditBlurById;
        _time = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFeatures = FontFeatureCollection.Parse("tnum"), Foreground = Palette.SecondaryText };
        _play = new Button { Padding = new Thickness(8, 4) };
        _play.Click += OnPlayClick;
        _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _note = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 4), Background = Palette.Card, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -26, 0, 0), BorderBrush = Palette.Separator, BorderThickness = new Thickness(1),
        };
        ExportBar = new ProgressBar { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        ExportPercent = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFeatures = FontFeatureCollection.Parse("tnum") };

        Grid bar = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 10 };
        bar.Children.Add(_play);
        Grid.SetColumn(_time, 1);
        bar.Children.Add(_time);
        Grid.SetColumn(_actions, 3);
        bar.Children.Add(_actions);
        StackPanel below = new() { ZIndex = 1, Spacing = 8, Margin = new Thickness(12, 10), Children = { new Panel { Children = { bar, _note } }, _timeline } };
        DockPanel center = new();
        DockPanel.SetDock(below, Dock.Bottom);
        center.Children.Add(below);
        center.Children.Add(preview);

        _inspector = new Inspector(_model, this);
        Border separator = new() { Width = 1, Background = Palette.Separator };
        DockPanel.SetDock(_inspector, Dock.Right);
        DockPanel.SetDock(separator, Dock.Right);
        Content = new DockPanel { Children = { _inspector, separator, center } };

        _model.Changed += Update;
        _model.TimeChanged += UpdateTime;
        Update();
        KeyDown += OnKeyDown;
        Closed += OnClosed;
    }

    /// <summary>A note shown about the last export, if any.</summary>
    public string? ExportNote { get; private set; }

    /// <summary>The editor's model, for code that constructs over it.</summary>
    public EditorModel Model => _model;

    private void UpdateTime()
    {
        // Shows edited output time against output duration, so cut parts and speed changes are
        // already reflected in both numbers.
        _time.Text = Localization.TimeText(_model.OutputTime) + " / " + Localization.TimeText(_model.OutputDuration);
        // Replace the glyph only when playback's direction changes: a glyph
        // in an MDL2 font swapping symbols can show a box until the next
        // layout (PRODUCT.md §6.3.2).
        string glyph = _model.IsPlaying ? "\uF5AC" : "\uF610";
        // The button content is replaced only when it is not a TextBlock or shows another glyph.
        // Repeated calls during playback leave it untouched.
        if (_play.Content is not TextBlock current || current.Text != glyph)
        {
            _play.Content = Icons.Make(glyph, 14, null, true);
            ToolTip.SetTip(_play, _model.IsPlaying ? Strings.Editor_Pause : Strings.Editor_Play);
        }
        // The timeline is redrawn on every call so the playhead follows. UpdateActions is cheap
        // here because it returns early while its signature is unchanged.
        _timeline.InvalidateVisual();
        UpdateActions();
    }

    private void Update()
    {
        UpdateTime();
        UpdateActions();
        // The note's border is hidden when the model has no note. Its child is still rebuilt, with
        // empty text in that case.
        _note.IsVisible = _model.Note is not null;
        _note.Child = new TextBlock { Text = _model.Note ?? "", FontSize = 11.5, FontWeight = FontWeight.Medium };
    }

    /// <summary>
    /// The actions the current selection allows, offered where the editor
    /// suggests them without making them menu commands.
    /// </summary>
    private void UpdateActions()
    {
        // The target segment and the selected zoom decide which buttons appear. kept counts the
        // segments still in the video, which the delete rule below needs.
        EditList.Segment? target = _model.TargetSegment;
        ZoomEdit? zoom = _model.SelectedZoom;
        int kept = _model.EditSegments.Count(s => !s.IsRemoved);

        // Rebuilt only when what they act on has changed, not while playback
        // runs, or a click could land on a button being replaced.
        string signature = string.Join("|", _model.CanSplit, zoom?.Id, target?.Start, target?.IsRemoved, target?.Speed,
            kept, _model.IsListening, _model.Style.Edits.HasSpeeds, _model.HasCamera, _model.IsFramed);
        // Moving the playhead alone leaves the signature unchanged unless it changes CanSplit or
        // the target segment, so no buttons are rebuilt then.
        if (signature == _actionsSignature)
        {
            return;
        }
        _actionsSignature = signature;
        // Buttons are always added in the same order: split, then either zoom delete or
        // delete/restore with the speed menu, then the add menu.
        _actions.Children.Clear();

        Button split = Form.Button(Strings.Editor_Split, _model.SplitAtPlayhead, "\uF33B", Strings.Editor_SplitHelp);
        // Split is disabled rather than omitted, so the buttons after it keep their places.
        split.IsEnabled = _model.CanSplit;
        _actions.Children.Add(split);

        // With a zoom selected, delete acts on that zoom and the speed menu is left out entirely.
        if (zoom is not null)
        {
            // The zoom captured here matches the selection because a change of zoom id changes the
            // signature and forces a rebuild.
            _actions.Children.Add(Form.Button(Strings.Zoom_Delete, () => _model.DeleteZoom(zoom.Id),
                "\uF34D", Strings.Editor_DeleteZoomHelp));
        }
        else
        {
            // No target counts as not removed: the button reads Delete, but it is disabled below.
            bool removed = target?.IsRemoved ?? false;
            Button delete = Form.Button(removed ? Strings.Editor_Restore : Strings.Editor_Delete,
                _model.ToggleTargetSegment, removed ? "\uF19A" : "\uF34D",
                Strings.Editor_DeleteHelp);
            // For example, with kept = 1 a kept segment cannot be deleted. Restoring a removed
            // segment stays enabled whatever kept is.
            delete.IsEnabled = target is not null && (removed || kept >= 2); // never the last moment
            _actions.Children.Add(delete);

            // Speed is chosen from a menu, in a menu of its own: one control
            // carries every choice and keeps its place while playback runs
            // (PRODUCT.md §6.3.9).
            double speed = target?.Speed ?? 1;
            // The current speed's entry gets a check mark. Preset choices are matched within 1e-6
            // so rounding cannot hide the mark. Per-segment entries are enabled only for a target
            // that is kept. The whole-video actions are disabled while listening, and resetting
            // speeds only when some exist.
            List<(string Header, Action? Action, bool Enabled)> speedItems =
            [
                ((speed == 1 ? "✓ " : "") + Strings.Editor_NormalSpeed, () => _model.SetSpeed(1), target is { IsRemoved: false }),
                .. EditList.SpeedChoices.Select(choice => (
                    (Math.Abs(speed - choice) < 1e-6 ? "✓ " : "") + SpeedBadgeLook.Label(choice), (Action?)(() => _model.SetSpeed(choice)),
                    target is { IsRemoved: false })),
                ("-", null, true),
                // Actions on the whole video, not on the selection.
                (Strings.Cuts_SpeedUpWaiting, _model.SpeedUpWaiting, !_model.IsListening),
                (Strings.Cuts_TightenPauses, _model.TightenPauses, !_model.IsListening),
                (Strings.Cuts_NormalSpeed, _model.ResetSpeeds, _model.Style.Edits.HasSpeeds),
            ];
            // Listening takes precedence over the label. Otherwise the label is the plain speed
            // caption at 1× and the badge label for any other speed.
            string speedLabel = _model.IsListening ? Strings.Editor_Listening
                : speed == 1 ? Strings.Editor_Speed : SpeedBadgeLook.Label(speed);
            _actions.Children.Add(Form.MenuButton(Icons.Label("\uF3FF", speedLabel), speedItems,
                Strings.Editor_SpeedHelp));
        }

        // Adding is one control, kind first: current choices are one more
        // click away and the button never changes shape (PRODUCT.md §6.3.6).
        List<(string Header, Action? Action, bool Enabled)> addItems =
        [
            (Strings.Editor_AddZoom, _model.AddZoom, true),
            (Strings.Editor_AddText, _model.AddText, true),
            .. Enum.GetValues<CalloutKind>().Select(kind => (
                Strings.Editor_AddCallout + ": " + Localization.Title(kind), (Action?)(() =>
                    EditCallout(Callout.New(kind, _model.CurrentTime, _model.Project.Duration,
                        _model.NextCalloutNumber), isNew: true)), true)),
            (Strings.Editor_AddChapter, _model.AddChapter, true),
        ];
        // The keyframe entry and the camera entries exist only while IsFramed or HasCamera hold.
        // Both are in the signature, so a change rebuilds the menu.
        if (_model.IsFramed)
        {
            addItems.Add((Strings.Frame_AddKeyframe, () => _model.AddFrameKey(), true));
        }
        if (_model.HasCamera)
        {
            foreach (var layout in Enum.GetValues<CameraLayout>())
            {
                addItems.Add((Strings.Editor_AddCameraMoment + ": " + Localization.Title(layout), () => _model.AddCameraMoment(layout), true));
            }
        }
        // Each callout entry creates its Callout only when clicked, so it starts at the playhead's
        // time then, and opens in the callout dialog as new.
        _actions.Children.Add(Form.MenuButton(Icons.Label("\uF10A", Strings.Editor_Add), addItems, Strings.Editor_AddHelp));
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Returning without setting Handled leaves the key to the text box.
        if (e.Source is TextBox)
        {
            return; // typing a caption must not control playback
        }

        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            // Ctrl+Space returns unhandled instead of toggling playback.
            case Key.Space:
                if (!ctrl) { _model.TogglePlayback(); } else { return; }
                break;
            case Key.B:
                // Ctrl+B is marked handled even when splitting is not possible here.
                if (ctrl) { if (_model.CanSplit) { _model.SplitAtPlayhead(); } } else { return; }
                break;
            case Key.Delete:
            case Key.Back:
                // Delete works with or without Ctrl, and Backspace only with Ctrl. A selected zoom
                // takes precedence over the target segment.
                if (ctrl || e.Key == Key.Delete)
                {
                    if (_model.SelectedZoom is { } selectedZoom) { _model.DeleteZoom(selectedZoom.Id); }
                    else { _model.ToggleTargetSegment(); }
                }
                else { return; }
                break;
            case Key.Left:
                // Steps one frame at 60 per second, or one second with Shift. For example, from 10
                // s, Left seeks to about 9.983 s and Shift+Left to 9 s.
                _model.SeekOutput(_model.OutputTime - (shift ? 1 : 1.0 / 60.0));
                break;
            case Key.Right:
                _model.SeekOutput(_model.OutputTime + (shift ? 1 : 1.0 / 60.0));
                break;
            case Key.Home:
                _model.SeekOutput(0);
                break;
            case Key.End:
                _model.SeekOutput(_model.OutputDuration);
                break;
            // Cases are tried in order, so Ctrl+Shift+Z reaches Redo before the plain Ctrl+Z case
            // can take it. Likewise Ctrl+Shift+E is caught before Ctrl+E.
            case Key.Y when ctrl:
            case Key.Z when ctrl && shift:
                _model.Redo();
                break;
            case Key.Z when ctrl:
                _model.Undo();
                break;
            case Key.T when ctrl:
                _model.AddText();
                break;
            case Key.E when ctrl && shift:
                ExportAs();
                break;
            case Key.E when ctrl:
                ExportToFolder();
                break;
            // Any other key is left unhandled for the rest of the window.
            default:
                return;
        }

        // Reached only by keys that acted, or were deliberately swallowed as with Ctrl+B.
        e.Handled = true;
    }

    /// <summary>Opens the editor for one blur reaction, in a dialog.</summary>
    public void EditBlur(BlurRegion region, bool isNew, double? at = null)
    {
        // Playback is paused first, so the dialog opens on a still frame.
        _model.Pause();
        new BlurEditor(_model, region, isNew, at).ShowDialog(this);
    }

    /// <summary>Opens the editor for one callout, in a dialog.</summary>
    public void EditCallout(Callout callout, bool isNew)
    {
        // Pauses playback before the dialog opens, as EditBlur does.
        _model.Pause();
        new CalloutEditor(_model, callout, isNew).ShowDialog(this);
    }

    /// <summary>Opens the editor for the captions.</summary>
    public void EditCaptions() => new CaptionEditor(_model).ShowDialog(this);

    /// <summary>Opens a file picker and returns the chosen file, if any.</summary>
    private async Task<string?> PickFile(string title, params FilePickerFileType[] types)
    {
        IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = types,
        });
        // Returns null both when the picker is cancelled and when the chosen file has no local
        // path.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    // A filter both Windows and Linux honour; "All files" support is
    // inconsistent across portal implementations.
    private static readonly FilePickerFileType Images = new(Strings.Files_Pictures)
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif"],
        MimeTypes = ["image/*"],
    };

    /// <summary>
    /// Offers common audio extensions plus the audio MIME family, in the same way as the picture
    /// filter.
    /// </summary>
    private static readonly FilePickerFileType Audio = new(Strings.Files_Audio)
    {
        Patterns = ["*.mp3", "*.m4a", "*.aac", "*.wav", "*.flac", "*.ogg", "*.opus"],
        MimeTypes = ["audio/*"],
    };

    public async void ChooseWallpaper()
    {
        // A cancelled picker ends the method. Only I/O and invalid-data failures from the model
        // are shown as a warning.
        string? file = await PickFile(Strings.Background_ChooseWallpaper, Images);
        if (file is null) { return; }
        try { _model.SetWallpaper(file); }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { await ShowError(ex.Message); }
    }

    public async void ChooseLogo()
    {
        string? file = await PickFile(Strings.Brand_ChooseLogo, Images);
        if (file is null) { return; }
        try { _model.SetLogo(file); }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { await ShowError(ex.Message); }
    }

    public async void ChooseMusic()
    {
        // MP3 or any common format (PRODUCT.md §6.3.17).
        string? file = await PickFile(Strings.Sound_ChooseMusicPrompt, Audio);
        // Only IOException is caught here, unlike the picture choices.
        if (file is null) { return; }
        try { _model.SetMusic(file); }
        catch (IOException ex) { await ShowError(ex.Message); }
    }

    public async void SaveLook()
    {
        string? name = await Prompt.AskAsync(this, Strings.Look_SaveTitle, Strings.Look_SaveMessage, Strings.Look_Name);
        // A null answer means the prompt was dismissed; an empty one saves the look as untitled.
        // After saving, the look page is shown so the new look appears there.
        if (name is null) { return; }
        LookLibrary.Save(_model.Style, string.IsNullOrWhiteSpace(name) ? Strings.Look_Untitled : name);
        _inspector.ShowPage("look");
    }

    public async void CopyChapters()
    {
        string text = _model.YouTubeChapters;
        // Does nothing when there are no chapters to copy or no clipboard is available.
        if (text.Length == 0 || Clipboard is null) { return; }
        await Clipboard.SetTextAsync(text);
        _model.ShowNote(Strings.Chapter_Copied);
    }

    /// <summary>Where new exports go (PRODUCT.md §6.3.3).</summary>
    public async void ChooseExportFolder()
    {
        IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.Export_ChooseFolder,
            AllowMultiple = false,
        });
        // The folder is stored only when it has a local path. The inspector page is shown again
        // either way.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } folder)
        {
            Preferences.Shared.ExportFolder = folder;
        }
        _inspector.ShowPage(Preferences.Shared.InspectorPage);
    }

    /// <summary>
    /// Every error in this window is shown as a warning owned by this window.
    /// </summary>
    private Task ShowError(string message) =>
        MessageDialog.ShowAsync(this, message, "Studio", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// How many versions an export produces now: one per format ticked on
    /// the finish panel (PRODUCT.md §6.3.11).
    /// </summary>
    public int ExportingVersions { get; private set; }

    /// <summary>
    /// Where the video just exported was written: its one location
    /// (PRODUCT.md §8.2). Null while none has been made.
    /// </summary>
    public string? ExportedPath { get; private set; }

    /// <summary>
    /// Where the export just finished was written, first of them: the
    /// finish panel's "easily found" return (PRODUCT.md §4.3). Empty
    /// until one ends.
    /// </summary>
    public IReadOnlyList<string> ExportedPaths { get; private set; } = [];

    /// <summary>Exports to the chosen folder under its file name (§6.3.3).</summary>
    public void ExportToFolder()
    {
        // The folder is read once, so every job in this export places its file in the same folder.
        // Each version becomes one job named by FileNaming for that version.
        string folder = Preferences.Shared.ExportPath;
        ProjectStyle style = _model.Style;
        Export(style.ExportVersions.Select(version => new ExportJob(version,
            FileNaming.ExportName(_model.File.Name, style.Destination, style.ResolvedOutput, version),
            (temporary, name) => ProjectStore.Place(temporary, name, "mp4", folder))).ToList());
    }

    /// <summary>Exports under a name and location of the viewer's choosing.</summary>
    public async void ExportAs()
    {
        // Returns before the picker opens if an export is already running.
        if (IsExporting) { return; }
        ProjectStyle style = _model.Style;
        List<VideoFormat> versions = style.ExportVersions;
        IStorageFile? chosen = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Strings.Export_As,
            DefaultExtension = "mp4",
            SuggestedFileName = FileNaming.ExportName(_model.File.Name, style.Destination,
                style.ResolvedOutput, versions[0]) + ".mp4",
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Preferences.Shared.ExportPath),
        });
        string? target = chosen?.TryGetLocalPath();
        if (target is null) { return; }

        // The first version replaces the chosen file. Each further version takes that base name
        // with its format title in parentheses and is placed in the same folder, for example
        // "Demo" plus a suffix for a second version.
        string baseName = System.IO.Path.GetFileNameWithoutExtension(target);
        // GetDirectoryName returns null for a root path; the export folder is used then.
        string folder = System.IO.Path.GetDirectoryName(target) ?? Preferences.Shared.ExportPath;
        List<ExportJob> jobs = [new ExportJob(versions[0], baseName,
            (temporary, _) => { ProjectStore.Replace(target, temporary); return target; })];

        // A second version already made keeps a file: beside the first,
        // named for what it is (PRODUCT.md §6.3.3).
        foreach (VideoFormat extra in versions.Skip(1))
        {
            jobs.Add(new ExportJob(extra, baseName + " (" + VideoFormats.FileTitle(extra) + ")",
                (temporary, name) => ProjectStore.Place(temporary, name, "mp4", folder)));
        }
        Export(jobs);
    }

    /// <summary>
    /// Exports the video as a GIF (PRODUCT.md §6.3.11): small, lesser
    /// quality, in the chosen folder. Longer than 30 s, it warns first,
    /// where a GIF stops making sense (§6.3.14, §6.9).
    /// </summary>
    public async void ExportGif()
    {
        if (IsExporting) { return; }
        // An output longer than 30 s asks first, and any answer but OK cancels. A 45 s output
        // prompts, a 20 s one does not.
        if (_model.OutputDuration > 30 && await MessageDialog.ShowAsync(this,
            string.Format(Strings.Export_GifLong, Localization.Clock(_model.OutputDuration)), Strings.Export_Gif,
            MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        IStorageFile? chosen = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Strings.Export_Gif,
            SuggestedFileName = FileNaming.SafeName(_model.File.Name) + ".gif",
            DefaultExtension = "gif",
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Preferences.Shared.ExportPath),
        });
        string? target = chosen?.TryGetLocalPath();
        if (target is null) { return; }

        // A GIF is one job using the version shown in the editor, and it replaces the file chosen
        // in the picker.
        Export([new ExportJob(_model.ShownVersion,
            System.IO.Path.GetFileNameWithoutExtension(target),
            (temporary, _) => { ProjectStore.Replace(target, temporary); return target; })], gif: true);
    }

    /// <summary>Writes the captions beside the export (§6.3.17).</summary>
    public async void ExportCaptions()
    {
        try
        {
            // The subtitles are staged under a unique name, then placed in the export folder under
            // the export's base name with an srt extension.
            System.IO.Directory.CreateDirectory(AppInfo.StagingFolder);
            string staged = System.IO.Path.Combine(AppInfo.StagingFolder, Guid.NewGuid() + ".srt");
            await System.IO.File.WriteAllTextAsync(staged, _model.SubRipText);

            // Beside the video, under the one file name.
            ExportedPath = ProjectStore.Place(staged, _model.ExportBaseName, "srt",
                Preferences.Shared.ExportPath);
            // The captions become the only exported path, and the video paths of an earlier export
            // are no longer listed.
            ExportedPaths = [ExportedPath];
            ExportNote = null;
            _model.ShowNote(System.IO.Path.GetFileName(ExportedPath));
        }
        catch (IOException ex) { await ShowError(ex.Message); }
    }

    private async void Export(IReadOnlyList<ExportJob> jobs, bool gif = false)
    {
        // A second export while one runs, or an empty job list, is ignored. Otherwise the result
        // state from the last export is cleared and the bar reset to 0.
        if (IsExporting || jobs.Count == 0) { return; }
        ExportedPath = null;
        ExportedPaths = [];
        ExportNote = null;
        ExportingVersions = jobs.Count;
        _exportProgress = 0;
        UpdateExportProgress();

        // The rate the project exports at: what its destination asks for, else its own choice.
        int frameRate = _model.ExportFrameRate;
        Exporter exporter = new();
        // Setting _exporter makes IsExporting true, and gives CancelExport and OnClosed an
        // exporter to cancel.
        _exporter = exporter;
        // done is the job's index, the number of jobs already finished before it.
        foreach ((ExportJob job, int done) in jobs.Select((job, index) => (job, index)))
        {
            // Each job gets a copy of the current style as its version is made, stamped with its
            // own export time.
            ProjectStyle style = _model.Style.ForVersion(job.Version).Copy();
            style.ExportedAt = DateTimeOffset.Now;
            // Encoded into the data folder, then placed non-destructively
            // (PRODUCT.md §7.1: never overwrite an existing file).
            string staged = System.IO.Path.Combine(AppInfo.StagingFolder, Guid.NewGuid() + (gif ? ".gif" : ".mp4"));

            // Callbacks arrive from the encoding task, so updates are posted to the UI thread.
            // With 2 jobs, job index 1 at p = 0.5 gives (1 + 0.5) / 2 = 0.75, shown as 75 %.
            void Progress(double p) => Dispatcher.UIThread.Post(() =>
            {
                _exportProgress = (done + p) / jobs.Count;
                UpdateExportProgress();
            });

            try
            {
                // Task.Run keeps encoding off the UI thread, and the await returns here
                // afterwards.
                if (gif) { await Task.Run(() => exporter.ExportGifAsync(_model.File, _model.Log, style, staged, Progress)); }
                else { await Task.Run(() => exporter.ExportAsync(_model.File, _model.Log, style, frameRate, staged, Progress)); }
            }
            catch (Exception ex) when (ex is ExportCanceledException or ObjectDisposedException)
            {
                break; // the project closed, or the reel was switched off
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
                or NotSupportedException or UnauthorizedAccessException)
            {
                await ShowError(string.Format(Strings.Export_Failed, ex.Message));
                // A failed encode stops the remaining jobs, and paths already delivered stay
                // listed.
                break;
            }
            try
            {
                // Builds a new list on each delivery, so readers of ExportedPaths see a finished
                // list rather than one being changed.
                ExportedPaths =
                [
                    .. ExportedPaths,
                    await Task.Run(() => job.Deliver(staged, job.Name)),
                ];
            }
            catch (IOException ex) { await ShowError(ex.Message); }
        }
        // Reached after completion, cancellation or failure alike, clearing the running state
        // before the model is told.
        _exporter = null;
        _exportProgress = 1;
        ExportingVersions = 0;
        _model.ExportCompleted();
    }

    /// <summary>Stops the export running, keeping what was made so far (§6.3.11).</summary>
    public void CancelExport() => _exporter?.Cancel();

    public void UpdateExportProgress()
    {
        ExportBar.Value = _exportProgress;
        // The fraction is shown as a rounded percentage, for example 0.756 as "76 %".
        ExportPercent.Text = $"{Math.Round(_exportProgress * 100)} %";
    }

    /// <summary>Opens the callout with this id for editing, if it still exists.</summary>
    private void EditCalloutById(Guid id)
    {
        // Looked up by id, so a callout deleted since the request was made is skipped silently.
        Callout? callout = _model.Style.Callouts.FirstOrDefault(c => c.Id == id);
        if (callout is not null)
        {
            EditCallout(callout, false);
        }
    }

    /// <summary>Opens the blur with this id for editing, if it still exists.</summary>
    private void EditBlurById(Guid id, double? at)
    {
        // Like the callout lookup: a blur removed meanwhile opens nothing.
        BlurRegion? region = _model.Style.Blurs.FirstOrDefault(b => b.Id == id);
        if (region is not null)
        {
            EditBlur(region, false, at);
        }
    }

    private void OnPlayClick(object? sender, RoutedEventArgs e)
    {
        // The button and the Space key share this one model call.
        _model.TogglePlayback();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Drops this window's registry entry, then cancels any running export so its loop can end
        // before the model is disposed, and reloads the home window's list.
        s_open.Remove(_model.Package);
        _exporter?.Cancel();
        _model.Dispose();
        HomeWindow.Reload();
    }

    /// <summary>Where one export writes: its file name, and how it is placed there.</summary>
    private sealed record ExportJob(VideoFormat Version, string Name, Func<string, string, string> Deliver);
}
