/*
 * Runs the editor window for one project. A static registry keyed by the project folder's full
 * path keeps one window per project, so Open either brings an existing window forward or loads and
 * shows a new one. The constructor builds the preview, the play and time bar, the action buttons,
 * a note banner, the timeline and the inspector, then subscribes to the model's Changed and
 * TimeChanged events so these redraw. Keyboard shortcuts and the public methods forward edits to
 * the model. Exports run the Exporter on a background task into a staging file, post progress to
 * the UI thread, and then hand the file to a delivery function that decides where it ends up.
 */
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
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>The project editor</summary>
public sealed class EditorWindow : Window
{
  /// <summary>
  /// Open windows keyed by the normalized full folder path that Open computes.
  /// </summary>
  private static readonly Dictionary<string, EditorWindow> s_open = [];

  private readonly EditorModel _model;
  private readonly Timeline _timeline;
  private readonly TextBlock _time;
  private readonly Button _play;
  private readonly StackPanel _actions;
  private readonly Border _note;
  public ProgressBar ExportBar { get; }
  public TextBlock ExportPercent { get; }
  private readonly Inspector _inspector;
  /// <summary>
  /// Non-null from the start of Export until its finally block runs, and IsExporting is derived
  /// from it.
  /// </summary>
  private Exporter? _exporter;
  /// <summary>
  /// The last state signature the action buttons were built from.
  /// </summary>
  private string? _actionsSignature;
  /// <summary>
  /// Latest export fraction, from 0 to 1, written only on the UI thread.
  /// </summary>
  private double _exportProgress;

  /// <summary>True while an export or render is in progress</summary>
  public bool IsExporting { get => _exporter is not null; }

  /// <summary>The file that was last written to</summary>
  public string? ExportedPath { get; private set; }
  public string? ExportNote { get; private set; }

  /// <summary>Opens a project, or brings its window forward</summary>
  /// <param name="path">The project folder or its project.json</param>
  public static async void Open(string path)
  {
    // Trimming the trailing slash before resolving makes "proj/" and "proj" produce the same
    // registry key.
    path = Path.GetFullPath(path.TrimEnd('/'));
    // A selected project.json is turned into its folder, so both forms reach the same window.
    if (File.Exists(path) && Path.GetFileName(path) == "project.json")
      path = Path.GetDirectoryName(path)!;
    if (s_open.TryGetValue(path, out var open))
    {
      WindowHelpers.Present(open);
      return;
    }
    try
    {
      // The window is registered only after loading and construction succeed, so a failed load
      // leaves no entry behind.
      var window = new EditorWindow(ProjectStore.Load(path));
      s_open[path] = window;
      window.Show();
    }
    catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
    {
      // Only I/O, JSON, invalid-data and access errors are reported here; other exception types
      // are not caught.
      await MessageDialog.ShowAsync(WindowHelpers.Active, string.Format(Strings.Editor_CannotOpen, Path.GetFileName(path), error.Message),
        "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>Saves every open project now</summary>
  public static void SaveAll()
  {
    // Iterates a copied list of the windows rather than the live dictionary.
    foreach (var window in s_open.Values.ToList())
      window._model.SaveNow();
  }

  /// <summary>
  /// A live view over the registry, not a snapshot.
  /// </summary>
  public static IReadOnlyCollection<EditorWindow> Windows { get => s_open.Values; }
  public EditorModel Model { get => _model; }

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

    var preview = new Border
    {
      Background = Palette.Backdrop,
      Child = new PreviewView(_model)
    };

    _timeline = new Timeline(_model);
    // A click on a callout looks it up by id and opens it as an existing callout; an id that no
    // longer matches does nothing.
    _timeline.CalloutClicked += id =>
    {
      if (_model.Style.Callouts.FirstOrDefault(c => c.Id == id) is { } callout)
        EditCallout(callout, false);
    };

    _time = new TextBlock
    {
      VerticalAlignment = VerticalAlignment.Center,
      FontFeatures = FontFeatureCollection.Parse("tnum"),
      Foreground = Palette.SecondaryText
    };

    _play = new Button { Padding = new Thickness(8, 4) };
    _play.Click += (_, _) => _model.TogglePlayback();
    _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    // The negative top margin lifts the banner above the bar row it shares a panel with, so it
    // overlaps the bottom edge of the preview.
    _note = new Border
    {
      CornerRadius = new CornerRadius(10),
      Padding = new Thickness(10, 4),
      Background = Palette.Card,
      IsVisible = false,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, -26, 0, 0),
      BorderBrush = Palette.Separator,
      BorderThickness = new Thickness(1)
    };

    // A joined signature always contains separators and so is never empty, which guarantees that
    // the first UpdateActions builds the buttons.
    _actionsSignature = "";

    ExportBar = new ProgressBar
    {
      Minimum = 0,
      Maximum = 1,
      VerticalAlignment = VerticalAlignment.Center
    };

    ExportPercent = new TextBlock
    {
      VerticalAlignment = VerticalAlignment.Center,
      FontFeatures = FontFeatureCollection.Parse("tnum")
    };

    // The empty star column between the time and the actions pushes the action buttons to the
    // right edge.
    var barRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 10 };
    barRow.Children.Add(_play);
    Grid.SetColumn(_time, 1);
    barRow.Children.Add(_time);
    Grid.SetColumn(_actions, 3);
    barRow.Children.Add(_actions);

    var belowPreview = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10) };
    // Both children share one Panel cell, so the note floats over the bar row instead of adding
    // height.
    belowPreview.Children.Add(new Panel { Children = {barRow, _note } });
    belowPreview.Children.Add(_timeline);

    var center = new DockPanel();
    // The DockPanel's last child fills the remaining space, so the bottom area is added first and
    // the preview takes whatever is left.
    DockPanel.SetDock(belowPreview, Dock.Bottom);
    center.Children.Add(belowPreview);
    center.Children.Add(preview);

    _inspector = new Inspector(_model, this);
    var separator = new Border { Width = 1, Background = Palette.Separator };
    var window = new DockPanel();
    // Docking the inspector first and then the separator puts the inspector at the far right with
    // the separator to its left.
    DockPanel.SetDock(_inspector, Dock.Right);
    DockPanel.SetDock(separator, Dock.Right);
    window.Children.Add(_inspector);
    window.Children.Add(separator);
    window.Children.Add(center);
    Content = window;

    // Update is called once by hand because neither event has fired yet.
    _model.Changed += Update;
    _model.TimeChanged += UpdateTime;
    Update();

    KeyDown += OnKeyDown;
    // Closing unregisters the window under the model's Package, stops any running export and
    // disposes the model.
    Closed += (_, _) =>
    {
      s_open.Remove(_model.Package);
      _exporter?.Cancel();
      _model.Dispose();
      HomeWindow.Reload();
    };
  }

  private void UpdateTime()
  {
    _time.Text = $"{Localization.TimeText(_model.OutputTime)} / {Localization.TimeText(_model.OutputDuration)}";
    // The play button shows one glyph while playing and another otherwise. It is rebuilt only when
    // the current label's text differs, so ticks while playing do not recreate it.
    var glyph = _model.IsPlaying ? "\uF5AC" : "\uF610";
    if (_play.Content is not TextBlock label || label.Text != glyph)
    {
      _play.Content = Icons.Make(glyph, 14, null, true);
      ToolTip.SetTip(_play, _model.IsPlaying ? Strings.Editor_Pause : Strings.Editor_Play);
    }
    _timeline.InvalidateVisual();
    // Runs on every time tick. This is cheap because UpdateActions returns early unless its
    // signature changes.
    UpdateActions();
  }

  private void Update()
  {
    UpdateTime();
    UpdateActions();
    _note.IsVisible = _model.Note is not null;
    // When there is no note the banner is hidden and given empty text.
    _note.Child = new TextBlock { Text = _model.Note ?? "", FontSize = 11.5, FontWeight = FontWeight.Medium };
  }

  private void UpdateActions()
  {
    var segment = _model.TargetSegment;
    var zoom = _model.SelectedZoom;
    var cutCount = _model.EditSegments.Count(s => !s.IsRemoved);
    // Joins every input the buttons depend on, with nulls as empty fields. For example, split
    // allowed, no zoom, a kept segment at 2.5 s at speed 1, three kept segments, no camera gives
    // "True||2.5|False|1|3|False|False|False".
    var signature = string.Join("|", _model.CanSplit, zoom?.Id, segment?.Start, segment?.IsRemoved, segment?.Speed,
      cutCount, _model.IsListening, _model.Style.Edits.HasSpeeds, _model.HasCamera);
    if (signature == _actionsSignature)
      return;
    _actionsSignature = signature;

    // Buttons are rebuilt from scratch instead of patched in place.
    _actions.Children.Clear();
    var split = Form.Button(Strings.Editor_Split, _model.SplitAtPlayhead, "\uF33B", Strings.Editor_SplitHelp);
    split.IsEnabled = _model.CanSplit;
    _actions.Children.Add(split);
    // A selected zoom replaces the delete and speed controls with a single delete-zoom button.
    if (zoom is not null)
      _actions.Children.Add(Form.Button(Strings.Zoom_Delete, () => _model.DeleteZoom(zoom.Id), "\uF34D",
        Strings.Editor_DeleteZoomHelp));
    else
    {
      var removed = segment?.IsRemoved == true;
      var delete = Form.Button(removed ? Strings.Editor_Restore : Strings.Editor_Delete, _model.ToggleTargetSegment,
        removed ? "\uF19A" : "\uF34D", Strings.Editor_DeleteHelp);
      // Deleting needs at least two kept segments, so with cutCount 1 the last remaining segment
      // cannot be removed. Restoring is always allowed.
      delete.IsEnabled = segment is not null && (removed || cutCount >= 2);
      _actions.Children.Add(delete);
      // With no target segment, speed falls back to 1 so "normal" is checked.
      var speed = segment?.Speed ?? 1;
      var choices = new List<(string, Action?, bool)>
      {
        ((speed == 1 ? "✓ " : "") + Strings.Editor_NormalSpeed, () => _model.SetSpeed(1), segment is { IsRemoved: false })
      };
      // Preset speeds are matched within 1e-6 to absorb floating-point error, while normal speed
      // is compared exactly.
      foreach (var choice in EditList.SpeedChoices)
        choices.Add(((Math.Abs(speed - choice) < 0.000001 ? "✓ " : "") + SpeedBadgeLook.Label(choice),
          () => _model.SetSpeed(choice), segment is { IsRemoved: false }));
      choices.Add(("-", null, true));
      // The batch speed tools are disabled while the model is listening.
      choices.Add((Strings.Cuts_SpeedUpWaiting, _model.SpeedUpWaiting, !_model.IsListening));
      choices.Add((Strings.Cuts_TightenPauses, _model.TightenPauses, !_model.IsListening));
      choices.Add((Strings.Cuts_NormalSpeed, _model.ResetSpeeds, _model.Style.Edits.HasSpeeds));
      var speedLabel = _model.IsListening ? Strings.Editor_Listening
        : speed == 1 ? Strings.Editor_Speed : SpeedBadgeLook.Label(speed);
      _actions.Children.Add(Form.MenuButton(Icons.Label("\uF3FF", speedLabel, 14), choices, Strings.Editor_SpeedHelp));
    }

    var addChoices = new List<(string, Action?, bool)>
    {
      (Strings.Editor_AddZoom, _model.AddZoom, true),
      (Strings.Editor_AddText, _model.AddText, true)
    };
    // Adds one entry for each callout kind. The callout is created at the current time and opened
    // as new, so the editor receives it before it is part of the style.
    foreach (var kind in Enum.GetValues<CalloutKind>())
      addChoices.Add(($"{Strings.Editor_AddCallout}: {Localization.Title(kind)}",
        () => EditCallout(Callout.New(kind, _model.CurrentTime, _model.Project.Duration, _model.NextCalloutNumber), true), true));
    addChoices.Add((Strings.Editor_AddChapter, _model.AddChapter, true));
    // Camera moment entries appear only when the project has a camera.
    if (_model.HasCamera)
      foreach (var layout in Enum.GetValues<CameraLayout>())
        addChoices.Add(($"{Strings.Editor_AddCameraMoment}: {Localization.Title(layout)}",
          () => _model.AddCameraMoment(layout), true));
    _actions.Children.Add(Form.MenuButton(Icons.Label("\uF10A", Strings.Editor_Add, 14), addChoices, Strings.Editor_AddHelp));
  }

  private void OnKeyDown(object? sender, KeyEventArgs e)
  {
    // Keys typed into text boxes are left alone, so space and the arrow keys still edit text.
    if (e.Source is TextBox)
      return;
    // Control acts as the command modifier for every shortcut below.
    var command = e.KeyModifiers.HasFlag(KeyModifiers.Control);
    var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
    switch (e.Key)
    {
      case Key.Space when !command:
        _model.TogglePlayback();
        break;
      case Key.B when command:
        if (_model.CanSplit)
          _model.SplitAtPlayhead();
        break;
      // Delete, or Ctrl+Backspace, removes the selected zoom if there is one, and otherwise
      // toggles the target segment.
      case Key.Delete:
      case Key.Back when command:
        if (_model.SelectedZoom is { } zoom)
          _model.DeleteZoom(zoom.Id);
        else
          _model.ToggleTargetSegment();
        break;
      case Key.Left:
        // One step is a sixtieth of a second, or one second with Shift; 10.0 s steps back to about
        // 9.9833 s.
        _model.SeekOutput(_model.OutputTime - (shift ? 1 : 1.0 / 60));
        break;
      case Key.Right:
        _model.SeekOutput(_model.OutputTime + (shift ? 1 : 1.0 / 60));
        break;
      case Key.Home:
        _model.SeekOutput(0);
        break;
      case Key.End:
        _model.SeekOutput(_model.OutputDuration);
        break;
      case Key.Z when command:
        if (shift)
          _model.Redo();
        else
          _model.Undo();
        break;
      case Key.Y when command:
        _model.Redo();
        break;
      case Key.T when command:
        _model.AddText();
        break;
      // This case must stay above the plain Ctrl+E case, because the first matching case wins and
      // Ctrl+E would otherwise also catch Ctrl+Shift+E.
      case Key.E when command && shift:
        ExportAs();
        break;
      case Key.E when command:
        ExportToFolder();
        break;
      // Unrecognized keys return without being marked handled, so they keep routing.
      default:
        return;
    }
    e.Handled = true;
  }

  /// <summary>Edits a blur region in a small dialog</summary>
  public void EditBlur(BlurRegion region, bool isNew)
  {
    // Playback is paused before the dialog opens. The dialog's task is not awaited, so this method
    // returns as soon as the dialog is shown.
    _model.Pause();
    new BlurEditor(_model, region, isNew).ShowDialog(this);
  }

  public void EditCallout(Callout callout, bool isNew)
  {
    _model.Pause();
    new CalloutEditor(_model, callout, isNew).ShowDialog(this);
  }

  public void EditCaptions() =>
    new CaptionEditor(_model).ShowDialog(this);

  private async Task<string?> PickFile(string title, params FilePickerFileType[] types)
  {
    var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = title,
      AllowMultiple = false,
      FileTypeFilter = types
    });
    // Returns null when the picker is cancelled or the chosen item has no local path.
    return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
  }

  private static readonly FilePickerFileType Images = new(Strings.Files_Pictures)
  {
    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif"],
    MimeTypes = ["image/*"]
  };

  private static readonly FilePickerFileType Audio = new(Strings.Files_Audio)
  {
    Patterns = ["*.mp3", "*.m4a", "*.aac", "*.wav", "*.flac", "*.ogg", "*.opus"],
    MimeTypes = ["audio/*"]
  };

  public async void ChooseWallpaper()
  {
    // A cancelled picker does nothing, and I/O or invalid-data errors from the model are shown in
    // a warning dialog.
    if (await PickFile(Strings.Background_ChooseWallpaper, Images) is not { } path)
      return;
    try { _model.SetWallpaper(path); }
    catch (Exception error) when (error is IOException or InvalidDataException) { await ShowError(error.Message); }
  }

  public async void ChooseLogo()
  {
    if (await PickFile(Strings.Brand_ChooseLogo, Images) is not { } path)
      return;
    try { _model.SetLogo(path); }
    catch (Exception error) when (error is IOException or InvalidDataException) { await ShowError(error.Message); }
  }

  public async void ChooseMusic()
  {
    if (await PickFile(Strings.Sound_ChooseMusicPrompt, Audio) is not { } path)
      return;
    // Only I/O errors are caught for music.
    try { _model.SetMusic(path); }
    catch (IOException error) { await ShowError(error.Message); }
  }

  /// <summary>Names this project's look and saves it for every project</summary>
  public async void SaveLook()
  {
    // A cancelled prompt yields null and saves nothing; after saving, the inspector switches to
    // the look page.
    if (await Prompt.AskAsync(this, Strings.Look_SaveTitle, Strings.Look_SaveMessage, Strings.Look_Name) is not { } name)
      return;
    LookLibrary.Save(_model.Style, name);
    _inspector.ShowPage("look");
  }

  /// <summary>Puts the YouTube chapter list on the clipboard</summary>
  public async void CopyChapters()
  {
    // Does nothing when there are no chapters or no clipboard is available.
    if (_model.YouTubeChapters is not { Length: > 0 } text || Clipboard is null)
      return;
    await Clipboard.SetTextAsync(text);
    _model.ShowNote(Strings.Chapter_Copied);
  }

  /// <summary>Picks where finished exports are kept</summary>
  public async void ChooseExportFolder()
  {
    var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = Strings.Export_ChooseFolder,
      AllowMultiple = false
    });
    // The folder is stored only if it has a local path, but the inspector page is re-shown in
    // either case.
    if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
      Preferences.Shared.ExportFolder = path;
    _inspector.ShowPage(Preferences.Shared.InspectorPage);
  }

  private Task ShowError(string message) =>
    MessageDialog.ShowAsync(this, message, "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning);

  /// <summary>
  /// Ignored while an export runs. The delivery places the finished file in the preferred export
  /// folder under the project's base name.
  /// </summary>
  public void ExportToFolder()
  {
    if (IsExporting)
      return;
    var folder = Preferences.Shared.ExportPath;
    var name = _model.ExportBaseName;
    Export((temporary, n) => ProjectStore.Place(temporary, n, "mp4", folder), name);
  }

  public async void ExportAs()
  {
    if (IsExporting)
      return;
    // The save picker suggests the base name and starts in the export folder.
    var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title = Strings.Export_As,
      SuggestedFileName = _model.ExportBaseName + ".mp4",
      DefaultExtension = "mp4",
      SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Preferences.Shared.ExportPath)
    });
    if (picked?.TryGetLocalPath() is not { } target)
      return;
    // The delivery ignores the name argument, replaces the chosen target with the staged file and
    // reports that target.
    Export((temporary, _) =>
    {
      ProjectStore.Replace(target, temporary);
      return target;
    }, Path.GetFileNameWithoutExtension(target));
  }

  public async void ExportGif()
  {
    if (IsExporting)
      return;
    // A GIF longer than 30 seconds asks first, and any answer other than OK cancels.
    if (_model.OutputDuration > 30 && await MessageDialog.ShowAsync(this,
        string.Format(Strings.Export_GifLong, Localization.Clock(_model.OutputDuration)),
        Strings.Export_Gif, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
      return;
    var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title = Strings.Export_Gif,
      SuggestedFileName = FileNaming.SafeName(_model.File.Name) + ".gif",
      DefaultExtension = "gif",
      SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Preferences.Shared.ExportPath)
    });
    if (picked?.TryGetLocalPath() is not { } target)
      return;
    Export((temporary, _) =>
    {
      ProjectStore.Replace(target, temporary);
      return target;
    }, Path.GetFileNameWithoutExtension(target), gif: true);
  }

  /// <summary>
  /// Writes the SRT to a GUID-named staging file and then places it like a folder export. This path
  /// does not check IsExporting.
  /// </summary>
  public async void ExportCaptions()
  {
    try
    {
      Directory.CreateDirectory(AppInfo.StagingFolder);
      var temporary = Path.Combine(AppInfo.StagingFolder, Guid.NewGuid() + ".srt");
      await File.WriteAllTextAsync(temporary, _model.SubRipText);
      ExportedPath = ProjectStore.Place(temporary, _model.ExportBaseName, "srt", Preferences.Shared.ExportPath);
      ExportNote = null;
      _model.ShowNote(Path.GetFileName(ExportedPath));
    }
    catch (IOException error)
    {
      await ShowError(error.Message);
    }
  }

  private async void Export(Func<string, string, string> deliver, string name, bool gif = false)
  {
    // The style, with its background normalized in as well, is captured before any background work
    // starts.
    var style = _model.Style.Normalized() with { Background = _model.Background.Normalized() };

    try
    {
      // The exporter is stored before the first await, so IsExporting is true at once and
      // CancelExport can reach it.
      var exporter = _exporter = new Exporter();
      Directory.CreateDirectory(AppInfo.StagingFolder);
      // A GUID name keeps concurrent or leftover staging files from colliding.
      var temporary = Path.Combine(AppInfo.StagingFolder, Guid.NewGuid() + (gif ? ".gif" : ".mp4"));
      // The exporter may report from a background thread, so each value is posted to the UI thread
      // before the bar is touched.
      void Progress(double p) => Dispatcher.UIThread.Post(() =>
      {
        _exportProgress = p;
        UpdateExportProgress();
      });
      if (gif)
        await Task.Run(() => exporter.ExportGifAsync(_model.File, _model.Log, style, temporary, Progress));
      else
        await Task.Run(() => exporter.ExportAsync(_model.File, _model.Log, style, _model.ExportFrameRate, temporary, Progress));
      // Delivery moves files, so it also runs off the UI thread.
      var target = await Task.Run(() => deliver(temporary, name));
      ExportedPath = target;
      ExportNote = null;
      _model.ShowNote(Path.GetFileName(target));
    }
    catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
    {
      await ShowError(error.Message);
    }
    finally
    {
      // Cleared even on failure, so a later export is not blocked.
      _exporter = null;
    }
  }

  public void CancelExport() => _exporter?.Cancel();

  public void UpdateExportProgress()
  {
    ExportBar.Value = _exportProgress;
    // Math.Round rounds halves to even, so a fraction of 0.125 shows "12 %" and 0.4567 shows "46
    // %".
    ExportPercent.Text = $"{Math.Round(_exportProgress * 100)} %";
  }
}
