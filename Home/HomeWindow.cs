/*
 * Builds and runs the studio's start window as one shared instance. The constructor lays out three
 * areas: a header with recording buttons, input toggles and the More menu; a footer naming the
 * projects folder; and a wrapping grid of project cards over an empty-state panel. Load reads the
 * projects folder and rebuilds the cards only when a change stamp differs. It also keeps a
 * FileSystemWatcher on that folder, whose events route back through the static Reload onto the UI
 * thread. UpdateButtons redraws the recording buttons whenever the recording controller changes,
 * and each card menu action ends with Load so the grid matches the disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Projects;
using TorveTra.Recording;
using TorveTra.Resources;
using TorveTra.Settings;

namespace TorveTra.Home;

// The studio's start window: recording buttons and inputs, every project made so far, and the menu.
public sealed class HomeWindow : Window
{
    /// <summary>
    /// The one open window, set by ShowSingle and cleared on Closed, so a later ShowSingle builds a
    /// fresh window instead of presenting a closed one.
    /// </summary>
    private static HomeWindow? s_window;
    private readonly Form _inputs = new Form();
    private readonly WrapPanel _grid = new WrapPanel { Margin = new Avalonia.Thickness(18, 18, 26, 18) };
    private readonly ScrollViewer _scroll;
    private readonly Panel _empty;
    private readonly TextBlock _folder = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _status = Palette.Themed(new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420, FontSize = 12.5 }, TextBlock.ForegroundProperty, "Studio.SecondaryText");
    /// <summary>
    /// Watches the current projects folder. Load replaces it only when the folder changes and
    /// exists, and it is disposed when the window closes.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private readonly Button _more;
    /// <summary>
    /// Change stamp of the card set last built. It starts empty, so the first Load that finds any
    /// project always builds cards.
    /// </summary>
    private string _loaded = "";

    internal static HomeWindow? Shown => s_window;

    // Only a test looks inside; a real window has no business exposing its parts.
    internal Button MoreButton => _more;
    internal Grid TopRow { get; }

    /// <summary>
    /// Passing false skips CheckAsync, so a test window never probes recording support.
    /// </summary>
    internal static HomeWindow CreateForTests() => new HomeWindow(check: false);

    public static void ShowSingle()
    {
        s_window ??= new HomeWindow();
        WindowHelpers.Present(s_window);
    }

    /// <summary>
    /// Callable from any thread: the load is posted to the UI thread, and nothing happens when no
    /// window is open. The folder watcher depends on this, because its events arrive off the UI
    /// thread.
    /// </summary>
    public static void Reload() => Avalonia.Threading.Dispatcher.UIThread.Post(() => s_window?.Load());

    private HomeWindow() : this(true) { }

    private HomeWindow(bool check)
    {
        Title = "Studio";
        Width = 900;
        Height = 620;
        MinWidth = 780;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        var logo = AppIcons.LogoImage(72);
        logo.VerticalAlignment = VerticalAlignment.Top;
        var heading = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Studio", FontSize = 24, FontWeight = FontWeight.SemiBold },
                Palette.Themed(new TextBlock { Text = Strings.Home_Summary, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }, TextBlock.ForegroundProperty, "Studio.SecondaryText"),
                _status,
            },
        };
        // The logo keeps the default column 0, the heading takes column 1 and the actions take
        // column 2. With the Auto,*,Auto definition, the heading absorbs all spare width.
        Grid.SetColumn(heading, 1);
        var actions = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _buttons,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        _inputs.Toggle(Strings.Home_Camera, () => Preferences.Shared.Camera, v => Preferences.Shared.Camera = v, Strings.Home_CameraHelp),
                        _inputs.Toggle(Strings.Home_ComputerAudio, () => Preferences.Shared.SystemAudio, v => Preferences.Shared.SystemAudio = v),
                        _inputs.Toggle(Strings.Home_Microphone, () => Preferences.Shared.Microphone, v => Preferences.Shared.Microphone = v),
                    },
                },
            },
        };
        Grid.SetColumn(actions, 2);

        TopRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 18,
            Margin = new Avalonia.Thickness(24, 14, 20, 14),
            Children =
            {
                logo,
                heading,
                actions,
            },
        };
        // Runs after the three toggles are created, so each one shows the current preference
        // value.
        _inputs.Refresh();

        var foot = new DockPanel { Margin = new Avalonia.Thickness(24, 8), LastChildFill = true };
        var folderActions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 16,
            Children =
            {
                Form.Link(Strings.Home_ShowFolder, () =>
                {
                    // Creates the folder first, so a projects path that does not exist yet can
                    // still be opened. It does nothing when the folder is already there.
                    Directory.CreateDirectory(Preferences.Shared.ProjectsPath);
                    FileManager.OpenFolder(Preferences.Shared.ProjectsPath);
                }),
                Form.Link(Strings.Home_ChangeFolder, () => SettingsPages.Show(SettingsPages.Section.Storage)),
            },
        };
        DockPanel.SetDock(folderActions, Dock.Right);
        foot.Children.Add(folderActions);
        var folderLine = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                Palette.Themed(Icons.Make("\uF419", 14), TextBlock.ForegroundProperty, "Studio.SecondaryText"),
                _folder,
            },
        };
        foot.Children.Add(folderLine);

        var empty = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 8,
            Children =
            {
                Palette.Themed(Icons.Make("\uF662", 40), TextBlock.ForegroundProperty, "Studio.SecondaryText"),
                new TextBlock { Text = Strings.Home_NoProjects, FontSize = 18, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                Palette.Themed(new TextBlock { Text = Strings.Home_NoProjectsDetail, HorizontalAlignment = HorizontalAlignment.Center }, TextBlock.ForegroundProperty, "Studio.SecondaryText"),
                Form.Link(Strings.Welcome_TrySample, () => WelcomeWindow.CreateSample(this)),
            },
        };
        _empty = empty;

        // Horizontal scrolling is disabled, so the WrapPanel is measured at the viewport width and
        // wraps cards into rows instead of laying them out in one long line.
        _scroll = new ScrollViewer { Content = _grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        _more = new Button
        {
            Content = Icons.Make("\uE825", 16),
            Padding = new Avalonia.Thickness(10, 8),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        ToolTip.SetTip(_more, Strings.Common_More);
        AutomationProperties.SetName(_more, Strings.Common_More);
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem(Strings.Menu_OpenProject, OpenProject));
        menu.Items.Add(MenuItem(Strings.Welcome_TrySample, () => WelcomeWindow.CreateSample(this)));
        menu.Items.Add(MenuItem(Strings.Menu_Settings, () => SettingsPages.Show()));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Menu_StudioHelp, () => HelpWindow.ShowSingle()));
        menu.Items.Add(MenuItem(Strings.Menu_WelcomeGuide, WelcomeWindow.ShowSingle));
        menu.Items.Add(new Separator());
        menu.Items.Add(ReviewItem());
        menu.Items.Add(MenuItem(Strings.Ideas_Suggest, () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)));
        menu.Items.Add(UpdateItem(this));
        menu.Items.Add(MenuItem(Strings.Menu_About, AboutWindow.ShowSingle));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Menu_Quit, App.Quit));
        _more.Flyout = MenuPlacement.DropDown(menu, _more);

        var header = new StackPanel
        {
            Children =
            {
                TopRow,
                new Border { Height = 1, Background = Palette.Separator },
                foot,
            },
        };
        DockPanel.SetDock(header, Dock.Top);
        // The header is docked to the top. The remaining space holds the scroller and the empty
        // panel stacked in one Panel, and Load toggles which of them is visible.
        Content = new DockPanel
        {
            Children =
            {
                header,
                new Panel { Children = { _scroll, _empty } },
            },
        };

        // Subscribed before the first UpdateButtons call and removed on Closed, because the
        // controller is shared and outlives this window.
        RecordingController.Shared.Changed += UpdateButtons;
        UpdateButtons();
        Load();
        // A folder change reloads the cards directly. Toggle changes are posted to the UI thread
        // before the inputs refresh.
        void OnPreference(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ProjectsFolder") Load();
            else if (e.PropertyName is "Camera" or "SystemAudio" or "Microphone")
                Avalonia.Threading.Dispatcher.UIThread.Post(_inputs.Refresh);
        }
        Preferences.Shared.PropertyChanged += OnPreference;
        // Every activation reloads, which picks up changes the watcher does not report, such as a
        // rewritten thumbnail. When nothing changed, the stamp check ends the load early.
        Activated += (_, _) => Load();
        Closed += (_, _) =>
        {
            s_window = null;
            RecordingController.Shared.Changed -= UpdateButtons;
            Preferences.Shared.PropertyChanged -= OnPreference;
            _watcher?.Dispose();
        };
        KeyDown += (_, e) =>
        {
            // Modifiers are compared with ==, so Ctrl+O and Ctrl+Q match only when Control alone
            // is held, not when Shift is also held.
            if (e.Key == Avalonia.Input.Key.F1)
                HelpWindow.ShowSingle();
            else if (e.Key == Avalonia.Input.Key.O && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
                OpenProject();
            else if (e.Key == Avalonia.Input.Key.Q && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
                App.Quit();
        };
        if (check)
            CheckAsync();
    }

    private static MenuItem UpdateItem(Window owner)
    {
        // Without an updater, an item is still returned but hidden, so the menu always receives an
        // item.
        var updater = Foundation.Updater.Shared;
        if (updater == null)
            return new MenuItem { IsVisible = false };

        var item = MenuItem(updater.MenuTitle, updater.CheckFromMenu);
        Action refresh = () => item.Header = updater.MenuTitle;
        // The header follows the updater's title. The handler is removed when the owner closes, so
        // the shared updater stops referencing this item.
        updater.Changed += refresh;
        owner.Closed += (_, _) => updater.Changed -= refresh;
        return item;
    }

    private static MenuItem ReviewItem()
    {
        var item = MenuItem(Reviews.CommandTitle, ReviewWindow.ShowSingle);
        void Refresh()
        {
            item.Header = Reviews.CommandTitle;
            // Once a review is sent, the command stays visible but disabled.
            item.IsEnabled = !Reviews.Sent;
        }
        Refresh();
        // Refresh is posted to the UI thread, so the item is updated there whatever thread raises
        // Changed.
        Reviews.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        return item;
    }

    /// <summary>
    /// Shared by the More menu and the card context menus. It wraps a parameterless action as a
    /// click handler and ignores the click arguments.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private async Task CheckAsync()
    {
        // Checks run in order and stop at the first problem found: the controller's own check,
        // then pointer following, then reading input devices. Later checks run only while no
        // problem has been found.
        string? problem = await RecordingController.ProblemAsync();
        if (problem == null && !await Recording.PointerTracker.CanFollowAsync())
            problem = Strings.Home_NoPointer;
        else if (problem == null && !Recording.InputDevices.CanRead)
            problem = Strings.Home_NoClicks;
        // With no problem, the status line is emptied and hidden, so the heading shows only the
        // title and summary.
        _status.Text = problem ?? "";
        _status.IsVisible = problem != null;
    }

    private void UpdateButtons()
    {
        // The buttons are rebuilt on every state change. _more is the same instance each time:
        // Clear removes it and it is added back last.
        _buttons.Children.Clear();
        // Both record buttons are enabled only in the Idle phase, so no second recording can start
        // while one runs or saves.
        bool idle = RecordingController.Shared.State == RecordingController.Phase.Idle;
        var display = new Button { Content = Icons.Label("\uF35A", Strings.Home_RecordDisplay, 16), Padding = new Avalonia.Thickness(14, 8), MinWidth = 150, IsEnabled = idle };
        display.Classes.Add("accent");
        display.Click += (_, _) => RecordingController.Shared.Start(Platform.ScreenCast.Source.Monitor);
        var window = new Button { Content = Icons.Label("\uEE5E", Strings.Home_RecordWindow, 16), Padding = new Avalonia.Thickness(14, 8), MinWidth = 150, IsEnabled = idle };
        window.Classes.Add("accent");
        window.Click += (_, _) => RecordingController.Shared.Start(Platform.ScreenCast.Source.Window);
        _buttons.Children.Add(display);
        _buttons.Children.Add(window);
        _buttons.Children.Add(_more);
        // In the Saving phase, a label is inserted at index 0, to the left of the disabled record
        // buttons.
        if (RecordingController.Shared.State == RecordingController.Phase.Saving)
            _buttons.Children.Insert(0, Palette.Themed(new TextBlock { Text = Strings.Home_Saving, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "Studio.SecondaryText"));
    }

    private void Load()
    {
        string folder = Preferences.Shared.ProjectsPath;
        _folder.Text = string.Format(Strings.Home_ProjectsIn, AppInfo.DisplayPath(folder));

        var items = ProjectStore.Items(folder);
        // The cards are rebuilt only when the folder, a project, its length or its thumbnail changed.
        string stamp = folder + "|" + string.Join("|", items.Select(i => i.Path + i.Project.Duration + File.GetLastWriteTimeUtc(i.ThumbnailPath).Ticks));
        // Each entry joins its path, duration and thumbnail write time, and the entries are joined
        // with "|". A missing thumbnail yields a fixed write time, so its entry stays stable. A
        // matching stamp returns before the cards, the visibility or the watcher are touched.
        if (stamp == _loaded) return;
        _loaded = stamp;
        _grid.Children.Clear();
        foreach (var item in items) _grid.Children.Add(Card(item));
        // The empty panel and the scroller are set to opposite values, so exactly one of them
        // shows after a rebuild.
        _empty.IsVisible = items.Count == 0;
        _scroll.IsVisible = items.Count > 0;
        // The watcher is recreated only when the folder differs from the watched one and exists.
        // Only top-level creations, deletions and renames trigger Reload.
        if (_watcher?.Path != folder && Directory.Exists(folder))
        {
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = false, EnableRaisingEvents = true };
            _watcher.Created += (_, _) => Reload();
            _watcher.Deleted += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
        }
    }

    private Control Card(ProjectFile item)
    {
        var image = new Avalonia.Controls.Image
        {
            Stretch = Avalonia.Media.Stretch.UniformToFill,
            Source = Editor.Bitmaps.FromFile(item.ThumbnailPath),
        };
        // A fixed 240 by 150 frame with rounded corners. UniformToFill fills the frame and
        // ClipToBounds crops whatever overflows for other aspect ratios.
        var thumb = Palette.Themed(new Border
        {
            Width = 240, Height = 150, CornerRadius = new Avalonia.CornerRadius(8), ClipToBounds = true,
            Child = image,
        }, Border.BackgroundProperty, "Studio.Track");

        // "g" gives the current culture's short date and short time, applied after the stored time
        // is converted to local time.
        string when = item.Project.Created.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        // The transparent background makes the whole card area receive pointer events, including
        // the gaps between the texts. The right and bottom margins space the cards apart in the
        // WrapPanel.
        var panel = new StackPanel
        {
            Width = 240, Spacing = 4, Margin = new Avalonia.Thickness(0, 0, 20, 20),
            Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Children =
            {
                thumb,
                new TextBlock { Text = item.Name, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis },
                Palette.Themed(new TextBlock { Text = item.Project.DurationText + "  ·  " + when, FontSize = 12 }, TextBlock.ForegroundProperty, "Studio.SecondaryText"),
            },
        };
        panel.PointerReleased += (_, e) =>
        {
            // Only a release that began with a left press opens the project. A right press shows
            // the context menu instead.
            if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
                EditorWindow.Open(item.Path);
        };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem(Strings.Home_Open, () => EditorWindow.Open(item.Path)));
        menu.Items.Add(MenuItem(Strings.Home_ShowInFolder, () => FileManager.ShowItem(item.Path)));
        menu.Items.Add(MenuItem(Strings.Home_Rename, () => Rename(item)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Home_MoveToTrash, () => MoveToTrash(item)));
        panel.ContextMenu = menu;
        return panel;
    }

    private async void Rename(ProjectFile item)
    {
        string? ready = await Prompt.AskAsync(this, Strings.Home_RenameTitle, Strings.Home_RenameMessage, item.Name);
        // A cancelled prompt returns null, and that or a blank name leaves the project unchanged.
        if (string.IsNullOrWhiteSpace(ready)) return;
        string folder = Path.GetDirectoryName(item.Path)!;
        // The typed name is made file-safe, then passed to Unique together with a check for
        // existing directories in the same folder, so the new name can avoid one already taken.
        string next = Path.Combine(folder, TorveTra.Core.FileNaming.Unique(TorveTra.Core.FileNaming.SafeName(ready), "torvetra", name => Directory.Exists(Path.Combine(folder, name))));
        // Projects are directories, so the whole folder is moved. An IOException is shown as a
        // warning, and Load still runs to show the folder's actual state.
        try { Directory.Move(item.Path, next); }
        catch (IOException error) { await MessageDialog.ShowAsync(this, error.Message, "Studio", MessageBoxButton.OK, MessageBoxImage.Warning); }
        Load();
    }

    private async void MoveToTrash(ProjectFile item)
    {
        // A project that is open holds its files, so the studio has to let go first.
        if (EditorWindow.Windows.Any(w => w.Model.Package == item.Path))
        {
            await MessageDialog.ShowAsync(this, Strings.Home_CloseFirst, "Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Any IOException is shown as a warning. Load runs either way, so the grid matches the
        // folder.
        try { ProjectStore.MoveToTrash(item.Path); }
        catch (IOException error) { await MessageDialog.ShowAsync(this, error.Message, "Studio", MessageBoxButton.OK, MessageBoxImage.Warning); }
        Load();
    }

    private async void OpenProject()
    {
        // Projects are folders, so a folder picker is used, starting in the projects folder.
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = Strings.Menu_OpenProject,
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(new Uri(Preferences.Shared.ProjectsPath)),
        });
        // A cancelled picker, or a pick that has no local path, opens nothing.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is string file)
            EditorWindow.Open(file);
    }
}
