/*
 * Builds and runs the single home window: a header with recording buttons, capture toggles and a
 * status line, a bar naming the projects folder, and a wrapping grid of project cards or an
 * empty-state panel in the same place. The static s_window holds the one instance: ShowSingle
 * creates it on demand, and the Closed handler clears it and removes the recording, preferences
 * and watcher hooks. Load fingerprints the folder's projects and rebuilds the cards only when that
 * fingerprint changes. Load runs at construction, on activation, on a projects-folder preference
 * change, after a rename or trash, and through Reload when the file watcher reports a change. Card
 * context menus, the menu bar and keyboard shortcuts pass actions to the editor, settings and
 * recording controller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TorveTra.Foundation;
using TorveTra.Core;
using TorveTra.Resources;
using TorveTra.Editor;
using TorveTra.Platform;
using TorveTra.Projects;
using TorveTra.Settings;
using TorveTra.Recording;
using Strings = TorveTra.Resources.Strings;

namespace TorveTra.Home
{
    // The start window: the recording settings up top, then the project folder's contents.
    public sealed class HomeWindow : Window
    {
        /// <summary>
        /// The one open instance. ShowSingle sets it and the Closed handler clears it, so a
        /// ShowSingle after closing builds a fresh window instead of reusing a closed one.
        /// </summary>
        private static HomeWindow s_window;

        /// <summary>
        /// Reuses the open window when there is one and otherwise constructs it, then hands that
        /// instance to WindowHelpers.Present.
        /// </summary>
        public static void ShowSingle()
        {
            s_window ??= new HomeWindow();
            WindowHelpers.Present(s_window);
        }

        // Rescan the folder on the UI thread.
        public static void Reload()
        {
            // The null-conditional check runs when the posted action executes, so a watcher event
            // that arrives after the window has closed does nothing.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => s_window?.Load());
        }

        /// <summary>
        /// One card per project. Because horizontal scrolling is disabled on the scroll viewer, the
        /// panel gets a finite width and cards wrap into rows.
        /// </summary>
        private readonly WrapPanel _grid = new() { Margin = new Thickness(18) };
        /// <summary>
        /// This and _empty share one Panel cell; Load makes exactly one of them visible, according
        /// to whether the folder has any projects.
        /// </summary>
        private readonly ScrollViewer _scroll;
        private readonly Panel _empty;
        /// <summary>
        /// Load sets this to the formatted folder path on every call, even when the card list is
        /// unchanged. Long paths are trimmed with an ellipsis.
        /// </summary>
        private readonly TextBlock _folder = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        /// <summary>
        /// Emptied and refilled by UpdateButtons on every recording state change.
        /// </summary>
        private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        /// <summary>
        /// Filled by CheckAsync and hidden whenever no problem was found.
        /// </summary>
        private readonly TextBlock _status = new() { Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, FontSize = 12.5 };
        /// <summary>
        /// Watches the current projects folder for entries being created, deleted or renamed. Load
        /// replaces it, and the Closed handler disposes it.
        /// </summary>
        private System.IO.FileSystemWatcher _watcher;
        /// <summary>
        /// Fingerprint of the listing that is currently shown. It starts as null, so the first Load
        /// always builds the cards, even for an empty folder whose key is "".
        /// </summary>
        private string _loaded;

        /// <summary>
        /// Private so that ShowSingle is the only way in. The constructor builds the layout, wires
        /// the events, fills the buttons and cards, and starts the permission checks without
        /// awaiting them.
        /// </summary>
        private HomeWindow()
        {
            Title = "TorveTra";
            Width = 900;
            Height = 620;
            MinWidth = 780;
            MinHeight = 460;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            AppIcons.Apply(this);

            var logo = AppIcons.LogoImage(72);
            logo.VerticalAlignment = VerticalAlignment.Top;
            var intro = new StackPanel { Spacing = 6 };
            intro.Children.Add(new TextBlock { Text = "TorveTra", FontSize = 24, FontWeight = FontWeight.SemiBold });
            intro.Children.Add(new TextBlock { Text = Strings.Home_Summary, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            intro.Children.Add(_status);

            var form = new Editor.Form();
            var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Right };
            toggles.Children.Add(form.Toggle(Strings.Home_Camera, () => Preferences.Shared.Camera, (bool v) => Preferences.Shared.Camera = v, Strings.Home_CameraHelp));
            toggles.Children.Add(form.Toggle(Strings.Home_ComputerAudio, () => Preferences.Shared.SystemAudio, (bool v) => Preferences.Shared.SystemAudio = v));
            toggles.Children.Add(form.Toggle(Strings.Home_Microphone, () => Preferences.Shared.Microphone, (bool v) => Preferences.Shared.Microphone = v));
            form.Refresh();
            var bar = new StackPanel { Spacing = 10 };
            bar.Children.Add(_buttons);
            bar.Children.Add(toggles);

            // Three columns: the logo and the button bar take their natural widths, and the intro
            // text fills the width left between them.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 18,
                Margin = new Thickness(32, 24)
            };
            header.Children.Add(logo);
            Grid.SetColumn(intro, 1);
            header.Children.Add(intro);
            Grid.SetColumn(bar, 2);
            header.Children.Add(bar);

            var folderBar = new DockPanel { Margin = new Thickness(24, 8), LastChildFill = true };
            var folderActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            folderActions.Children.Add(Editor.Form.Link(Strings.Home_ShowFolder, () =>
            {
                // Creating the folder first lets Show Folder work before any project exists.
                // CreateDirectory does nothing when the folder is already there.
                Directory.CreateDirectory(Preferences.Shared.ProjectsPath);
                FileManager.OpenFolder(Preferences.Shared.ProjectsPath);
            }));
            // Changing the folder on the settings storage page raises PropertyChanged, and the
            // handler hooked below reloads this window.
            folderActions.Children.Add(Editor.Form.Link(Strings.Home_ChangeFolder, () => SettingsWindow.ShowSingle("storage")));
            DockPanel.SetDock(folderActions, Dock.Right);
            folderBar.Children.Add(folderActions);
            var folderInfo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            folderInfo.Children.Add(Icons.Make("\uF419", 14, Palette.SecondaryText, false));
            folderInfo.Children.Add(_folder);
            folderBar.Children.Add(folderInfo);

            // Shown in place of the grid when the folder has no projects. Its link offers the same
            // sample project as the File menu.
            _empty = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8,
                Children =
                {
                    Icons.Make("\uF662", 40, Palette.SecondaryText, false),
                    new TextBlock { Text = Strings.Home_NoProjects, FontSize = 18, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = Strings.Home_NoProjectsDetail, Foreground = Palette.SecondaryText, HorizontalAlignment = HorizontalAlignment.Center },
                    Editor.Form.Link(Strings.Welcome_TrySample, () => WelcomeWindow.CreateSample(this)),
                }
            };
            _scroll = new ScrollViewer { Content = _grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

            // The File items duplicate the record buttons, and the Ctrl+O, Ctrl+Q and Ctrl+comma
            // shortcuts handled in KeyDown.
            var menu = new Menu { Items =
            {
                new MenuItem { Header = Strings.Menu_File,
                    Items =
                    {
                        MenuItem(Strings.Home_RecordDisplay, () => RecordingController.Shared.Start(ScreenCast.Source.Monitor)),
                        MenuItem(Strings.Home_RecordWindow, () => RecordingController.Shared.Start(ScreenCast.Source.Window)),
                        new Separator(),
                        MenuItem(Strings.Menu_OpenProject, OpenProject),
                        MenuItem(Strings.Welcome_TrySample, () => WelcomeWindow.CreateSample(this)),
                        new Separator(),
                        MenuItem(Strings.Menu_Settings, () => SettingsWindow.ShowSingle()),
                        new Separator(),
                        MenuItem(Strings.Menu_Quit, App.Quit)
                    }
                },
                new MenuItem { Header = Strings.Menu_Help,
                    Items =
                    {
                        MenuItem(Strings.Menu_StudioHelp, () => HelpWindow.ShowSingle()),
                        MenuItem(Strings.Menu_WelcomeGuide, WelcomeWindow.ShowSingle),
                        new Separator(),
                        ReviewItem(),
                        UpdateItem(),
                        MenuItem(Strings.Menu_About, AboutWindow.ShowSingle),
                    }
                },
            } };

            var top = new StackPanel
            {
                Children =
                {
                    menu,
                    header,
                    new Border { Height = 1, Background = Palette.Separator },
                    folderBar,
                }
            };
            {
                // Both page views sit in one Panel cell, so toggling their visibility swaps them
                // in place. In the DockPanel, the top stack is docked first and the page fills the
                // rest.
                var pagePanel = new Panel();
                pagePanel.Children.Add(_scroll);
                pagePanel.Children.Add(_empty);
                DockPanel.SetDock(top, Dock.Top);
                var docked = new DockPanel();
                docked.Children.Add(top);
                docked.Children.Add(pagePanel);
                Content = docked;
            }

            // The controller is shared and outlives this window, so the Closed handler removes
            // this subscription.
            RecordingController.Shared.Changed += UpdateButtons;
            UpdateButtons();
            Load();

            // Kept in a variable so the Closed handler can remove the same delegate. Only a change
            // to ProjectsFolder triggers a reload.
            System.ComponentModel.PropertyChangedEventHandler prefsChanged = (_, e) => { if (e.PropertyName == nameof(Preferences.ProjectsFolder)) Load(); };
            Preferences.Shared.PropertyChanged += prefsChanged;
            // Reloads every time the window gains focus, which catches changes the watcher does
            // not report. The fingerprint check in Load skips rebuilding the cards when nothing
            // changed.
            Activated += (_, _) => Load();
            Closed += (_, _) =>
            {
                // After this, ShowSingle creates a new window, and any Reload still queued finds
                // null and does nothing.
                s_window = null;
                RecordingController.Shared.Changed -= UpdateButtons;
                Preferences.Shared.PropertyChanged -= prefsChanged;
                _watcher?.Dispose();
            };
            // Modifier checks use equality, so Ctrl+Shift+O, for example, does not match. F1 is
            // handled whatever modifiers are held.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.F1) HelpWindow.ShowSingle();
                else if (e.Key == Key.O && e.KeyModifiers == KeyModifiers.Control) OpenProject();
                else if (e.Key == Key.Q && e.KeyModifiers == KeyModifiers.Control) App.Quit();
                else if (e.Key == Key.OemComma && e.KeyModifiers == KeyModifiers.Control) SettingsWindow.ShowSingle();
            };
            // Not awaited. The constructor returns at once, and _status is filled in when the
            // checks finish.
            CheckAsync();
        }

        // Hidden when there is no updater; the title follows the updater's state.
        private static MenuItem UpdateItem()
        {
            var updater = Updater.Shared;
            // The hidden placeholder keeps the Help menu layout the same whether or not an updater
            // exists.
            if (updater == null) return new MenuItem { IsVisible = false };
            var item = MenuItem(updater.MenuTitle, updater.CheckFromMenu);
            Action refresh = () => item.Header = updater.MenuTitle;
            updater.Changed += refresh;
            // The updater holds the refresh delegate, which captures the item. Unhooking on detach
            // keeps a removed item from staying subscribed.
            item.DetachedFromLogicalTree += (_, _) => updater.Changed -= refresh;
            return item;
        }

        // Disabled once a review has been sent; the title follows the review state.
        private static MenuItem ReviewItem()
        {
            var item = MenuItem(Settings.Reviews.CommandTitle, ReviewWindow.ShowSingle);
            void refresh()
            {
                item.Header = Settings.Reviews.CommandTitle;
                item.IsEnabled = !Settings.Reviews.Sent;
            }
            refresh();
            // Every change is posted to the UI thread before the item is touched, whichever thread
            // raises Changed.
            Action changed = () => Avalonia.Threading.Dispatcher.UIThread.Post(refresh);
            Settings.Reviews.Changed += changed;
            item.DetachedFromLogicalTree += (_, _) => Settings.Reviews.Changed -= changed;
            return item;
        }

        /// <summary>
        /// Inside this class, a call such as MenuItem(...) resolves to this helper, while new
        /// MenuItem still names the Avalonia type.
        /// </summary>
        private static MenuItem MenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }

        // Shows the first reason why recording, following the pointer or reading clicks
        // won't work; recording is checked first.
        private async Task CheckAsync()
        {
            // Worked cases: if ProblemAsync returns a message, the other checks are skipped. If it
            // returns null and the pointer cannot be followed, the result is Home_NoPointer.
            // Otherwise, if input devices cannot be read, it is Home_NoClicks. The &&
            // short-circuit means CanFollowAsync is awaited only when no recording problem was
            // found.
            var problem = await RecordingController.ProblemAsync();
            if (problem == null && !(await PointerTracker.CanFollowAsync())) problem = Strings.Home_NoPointer;
            else if (problem == null && !InputDevices.CanRead) problem = Strings.Home_NoClicks;
            _status.Text = problem ?? "";
            _status.IsVisible = problem != null;
        }

        private void UpdateButtons()
        {
            // Rebuilds both buttons from scratch, so their enabled state always matches the
            // current phase.
            _buttons.Children.Clear();
            // Both record buttons are enabled only in the Idle phase and disabled in every other
            // phase.
            var idle = RecordingController.Shared.State == RecordingController.Phase.Idle;
            var display = new Button { Content = Icons.Label("\uF35A", Strings.Home_RecordDisplay, 16), Padding = new Thickness(14, 8), MinWidth = 150, IsEnabled = idle };
            display.Classes.Add("accent");
            display.Click += (_, _) => RecordingController.Shared.Start(ScreenCast.Source.Monitor);
            var window = new Button { Content = Icons.Label("\uEE5E", Strings.Home_RecordWindow, 16), Padding = new Thickness(14, 8), MinWidth = 150, IsEnabled = idle };
            window.Classes.Add("accent");
            window.Click += (_, _) => RecordingController.Shared.Start(ScreenCast.Source.Window);
            _buttons.Children.Add(display);
            _buttons.Children.Add(window);
            // Inserted at index 0 so the saving label appears to the left of the buttons in the
            // right-aligned row.
            if (RecordingController.Shared.State == RecordingController.Phase.Saving)
                _buttons.Children.Insert(0, new TextBlock { Text = Strings.Home_Saving, VerticalAlignment = VerticalAlignment.Center, Foreground = Palette.SecondaryText });
        }

        private void Load()
        {
            var folder = Preferences.Shared.ProjectsPath;
            _folder.Text = string.Format(Strings.Home_ProjectsIn, AppInfo.DisplayPath(folder));
            var items = ProjectStore.Items(folder);
            // For each project, the key joins its path, duration and thumbnail write time in
            // ticks, and the entries are separated by "|". Two projects give "pathA…|pathB…". A
            // new project, a changed duration or a regenerated thumbnail changes the key and
            // forces a rebuild.
            var key = string.Join("|", items.Select(i => i.Path + i.Project.Duration + File.GetLastWriteTimeUtc(i.ThumbnailPath).Ticks));
            // An identical key returns early, so the cards, visibility and watcher setup below are
            // left as they are.
            if (key == _loaded) return;
            _loaded = key;
            _grid.Children.Clear();
            foreach (var item in items) _grid.Children.Add(Card(item));
            _empty.IsVisible = items.Count == 0;
            _scroll.IsVisible = items.Count > 0;

            // Reached only after the listing changed. The watcher is replaced when it points at
            // another path and the new folder exists; a missing folder leaves the previous
            // watcher, or none, in place.
            if (_watcher?.Path != folder && Directory.Exists(folder))
            {
                _watcher?.Dispose();
                _watcher = new System.IO.FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };
                // Events fire on a worker thread; Reload posts back to the UI thread.
                _watcher.Created += (_, _) => Reload();
                _watcher.Deleted += (_, _) => Reload();
                _watcher.Renamed += (_, _) => Reload();
            }
        }

        private Control Card(ProjectFile item)
        {
            // UniformToFill scales the thumbnail to cover the whole 240×150 frame, and
            // ClipToBounds cuts off the overflow at the rounded corners.
            var image = new Avalonia.Controls.Image
            {
                Stretch = Avalonia.Media.Stretch.UniformToFill,
                Source = Editor.Bitmaps.FromFile(item.ThumbnailPath)
            };
            var frame = new Border
            {
                Width = 240,
                Height = 150,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Background = Palette.Track,
                Child = image
            };
            // The creation time is converted to local time and formatted with the culture's
            // general short date and time pattern.
            var created = item.Project.Created.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            var card = new StackPanel
            {
                Width = 240,
                Spacing = 4,
                Margin = new Thickness(0, 0, 20, 20),
                Background = Avalonia.Media.Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Children =
                {
                    frame,
                    new TextBlock { Text = item.Name, FontWeight = FontWeight.Medium, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = item.Project.DurationText + "  ·  " + created, FontSize = 12, Foreground = Palette.SecondaryText }
                }
            };
            // Opens on release only when the press was made with the left button, so a right-click
            // for the context menu does not also open the editor.
            card.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) EditorWindow.Open(item.Path); };

            var menu = new ContextMenu();
            menu.Items.Add(MenuItem(Strings.Home_Open, () => EditorWindow.Open(item.Path)));
            menu.Items.Add(MenuItem(Strings.Home_ShowInFolder, () => FileManager.ShowItem(item.Path)));
            menu.Items.Add(MenuItem(Strings.Home_Rename, () => Rename(item)));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem(Strings.Home_MoveToTrash, () => MoveToTrash(item)));
            card.ContextMenu = menu;
            return card;
        }

        /// <summary>
        /// Blank or whitespace input cancels. Otherwise the name is made file-safe, and Unique is
        /// given a check for a directory of that name already existing beside the project.
        /// </summary>
        private async void Rename(ProjectFile item)
        {
            var answer = await Prompt.AskAsync(this, Strings.Home_RenameTitle, Strings.Home_RenameMessage, item.Name);
            if (string.IsNullOrWhiteSpace(answer)) return;
            var folder = Path.GetDirectoryName(item.Path)!;
            var target = Path.Combine(folder, FileNaming.Unique(FileNaming.SafeName(answer), "torvetra",
                n => Directory.Exists(Path.Combine(folder, n))));
            // Only IOException is caught and shown. Load runs after either outcome so the grid
            // reflects what is actually on disk.
            try { Directory.Move(item.Path, target); }
            catch (IOException e) { await MessageDialog.ShowAsync(this, e.Message, "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning); }
            Load();
        }

        private async void MoveToTrash(ProjectFile item)
        {
            // Refuses to trash a project that any editor window has open, comparing that window's
            // package path with the card's path as plain strings.
            if (EditorWindow.Windows.Any(w => w.Model.Package == item.Path))
            {
                await MessageDialog.ShowAsync(this, Strings.Home_CloseFirst, "TorveTra", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // As with rename, only IOException is reported, and the listing is refreshed afterward
            // either way.
            try { ProjectStore.MoveToTrash(item.Path); }
            catch (IOException e) { await MessageDialog.ShowAsync(this, e.Message, "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning); }
            Load();
        }

        private async void OpenProject()
        {
            // A folder picker is used because projects are directories. It starts in the projects
            // folder, which is passed as a Uri built from ProjectsPath.
            var dialog = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Strings.Menu_OpenProject,
                AllowMultiple = false,
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(new Uri(Preferences.Shared.ProjectsPath))
            });
            // Cancelling yields an empty list, and a pick with no local path is ignored. In both
            // cases no editor opens.
            if (dialog.Count > 0 && dialog[0].TryGetLocalPath() is {} path)
                EditorWindow.Open(path);
        }
    }
}
