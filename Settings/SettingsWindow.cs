/*
 * Builds and runs a single settings window: a sidebar ListBox whose selected index maps onto the
 * Sections keys, and a content area that ShowPage rebuilds from scratch whenever the selection
 * changes or a page handler alters something that page displays. Each page builder reads and
 * writes Preferences.Shared directly, mostly through getter and setter pairs handed to the shared
 * _form, so every change is stored at once. ShowSingle creates the window only when none is open,
 * and the Closed handler clears the static so the next call builds a fresh one. Slower work such
 * as file pickers, sound import and model downloads runs in async handlers that finish by calling
 * ShowPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Recording;
using TorveTra.Resources;
using Strings = TorveTra.Resources.Strings;
using TorveTra.Platform;

namespace TorveTra.Settings
{
    /// <summary>
    /// All settings in one place — a sidebar of categories, the picked
    /// one's controls, and changed right away, no save button. The
    /// categories are the ones the things themselves are grouped into:
    /// behaviour, then look, then sound.
    /// </summary>
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// The one open window, or null once it has closed.
        /// </summary>
        private static SettingsWindow? s_window;
        public static void ShowSingle(string? section = null)
        {
            // An existing window is presented again rather than duplicated. The section must be
            // one of the Sections keys: null or an unknown key leaves the current page alone. For
            // example, "sounds" selects index 3, and the SelectionChanged handler then rebuilds
            // the page.
            s_window ??= new SettingsWindow();
            WindowHelpers.Present(s_window);
            if (section is not null)
            {
                var i = Array.IndexOf(Sections, section);
                if (i >= 0) s_window._sidebar.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Index i here is sidebar item i and the case ShowPage picks, so this order must match the
        /// categories array. "about" is reached through the switch's default arm.
        /// </summary>
        private static readonly string[] Sections = ["general", "recording", "newProjects", "sounds", "captions", "storage", "about"];

        private readonly ListBox _sidebar;
        private readonly ContentControl _page = new() { Margin = new Thickness(24, 20) };
        private readonly Form _form = new();
        /// <summary>
        /// The model download in progress, or null. It lives on the window rather than the page, so
        /// a rebuilt captions page still refuses to start a second download.
        /// </summary>
        private CancellationTokenSource? _download;
        /// <summary>
        /// Static, so it is read once when the class is first used. The restart button compares
        /// against this starting value across page rebuilds and reopened windows.
        /// </summary>
        private static readonly string? s_startLanguage = Preferences.Shared.Language;

        private SettingsWindow()
        {
            Title = Strings.Settings_Title; Width = 820; Height = 600; MinWidth = 680; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            AppIcons.Apply(this);

            (string name, string glyph)[] categories =
            [
                (Strings.Settings_General, "\uF6AA"),
                (Strings.Settings_Recording, "\uF662"),
                (Strings.Settings_NewProjects, "\uEB34"),
                (Strings.Settings_Sounds, "\uEB43"),
                (Strings.Settings_Captions, "\uF2E3"),
                (Strings.Settings_Storage, "\uF419"),
                (Strings.Settings_About, "\uF4A4"),
            ];
            // Items follow the categories order, and index 0 opens the window on the general page.
            _sidebar = new ListBox
            {
                ItemsSource = categories.Select((t, i) => (object)Icons.Label(t.glyph, t.name, 16)).ToList(),
                SelectedIndex = 0,
                Background = Brushes.Transparent,
                Margin = new Thickness(8, 12),
            };
            // The widest category name is measured at 14 with the default typeface, and the
            // sidebar is its ceiling plus a fixed 80. For example, a widest width of 97.3 gives 98
            // + 80 = 178.
            var widest = categories.Max(t => new FormattedText(t.name, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, Typeface.Default, 14, Brushes.Black).Width);
            Border sidebar = new() { Child = _sidebar, Width = Math.Ceiling(widest) + 80, Background = Palette.Panel };
            // The handler is attached after SelectedIndex = 0 is set in the initializer, so that
            // first selection does not rebuild. The explicit ShowPage call below builds the first
            // page instead.
            _sidebar.SelectionChanged += (_, _) => ShowPage();

            DockPanel root = new();
            DockPanel.SetDock(sidebar, Dock.Left);
            root.Children.Add(sidebar);
            // With horizontal scrolling off, a page is limited to the visible width and scrolls
            // only vertically.
            root.Children.Add(new ScrollViewer { Content = _page, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            Content = root;
            ShowPage();
            // Without this, ShowSingle would keep presenting a window that has already closed.
            Closed += (_, _) => s_window = null;
        }

        private void ShowPage()
        {
            // Page builders register their controls with _form, so it is cleared before building
            // and refreshed after. Any handler that calls ShowPage replaces the whole page,
            // controls and bindings alike.
            _form.Clear();
            // With no selection, SelectedIndex is -1, and Math.Max falls back to the first section
            // rather than indexing out of range.
            var section = Sections[Math.Max(_sidebar.SelectedIndex, 0)];
            _page.Content = section switch
            {
                "general" => General(),
                "recording" => RecordingPage(),
                "newProjects" => NewProjects(),
                "sounds" => Sounds(),
                "captions" => CaptionsPage(),
                "storage" => Storage(),
                _ => AboutWindow.Body(embedded: true),
            };
            _form.Refresh();
        }

        private static StackPanel Page(params Control?[] children)
        {
            // Null children are skipped, so callers can pass optional rows inline.
            var page = new StackPanel { Spacing = 4, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var child in children) if (child is not null) page.Children.Add(child);
            return page;
        }

        private Control General()
        {
            var p = Preferences.Shared;
            // The leading null entry stands for following the system language; the known language
            // codes follow it.
            var codes = new List<string?> { null };
            codes.AddRange(AppLanguage.Languages.Select(l => l.Code));
            var restart = Form.Button(Strings.Settings_RestartNow, App.Restart);
            var initial = s_startLanguage;
            // The restart button shows only while the chosen language differs from the one the app
            // started with.
            restart.IsVisible = p.Language != initial;

            return Page(
                Form.Section(Strings.Settings_Appearance, [
                    _form.Picker(Strings.Settings_Appearance, [Appearance.System, Appearance.Light, Appearance.Dark],
                        a => a switch
                        {
                            Appearance.Light => Strings.Settings_Light,
                            Appearance.Dark => Strings.Settings_Dark,
                            _ => Strings.Settings_System,
                        }, () => p.Appearance, a => p.Appearance = a),
                ]),
                Form.Section(Strings.Settings_Language, [
                    _form.Picker(Strings.Settings_Language, codes, c => c is null
                            ? Strings.Settings_SystemLanguage
                            : AppLanguage.Languages.First(l => l.Code == c).Display,
                        () => p.Language, c =>
                        {
                            p.Language = c;
                            // Picking the starting language again hides the button. For example,
                            // starting on null, picking a code shows it, and picking System hides
                            // it again.
                            restart.IsVisible = c != initial;
                        }),
                    restart,
                ], Strings.Settings_LanguageNote),
                UpdateSection(),
                InstallCountSection(),
                Form.Section(Strings.Settings_Review,
                    [ReviewButton()],
                    Strings.Settings_ReviewNote));
        }

        private Control UpdateSection()
        {
            var p = Preferences.Shared;
            var version = Form.Label("TorveTra " + AppInfo.Version);
            // A polite live setting lets assistive technology announce changes to this label's
            // text without interrupting.
            AutomationProperties.SetLiveSetting(version, AutomationLiveSetting.Polite);
            // Both buttons start with empty actions. When an Updater exists, it receives the label
            // and both buttons through AttachSettings. Otherwise checking is disabled and
            // installing hidden.
            var check = Form.Button(Strings.Update_CheckNow, () => { });
            var install = Form.Button(Strings.Update_Now, () => { }, null, null, true);
            var updater = Updater.Shared;
            if (updater is not null) updater.AttachSettings(version, check, install);
            else check.IsEnabled = install.IsVisible = false;
            return Form.Section(Strings.Update_Section, [
                _form.Toggle(Strings.Update_CheckAutomatically,
                    () => p.CheckForUpdates, v => p.CheckForUpdates = v),
                Form.Row(version, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { check, install } }),
            ], Strings.Update_Note);
        }

        /// Everything about the once-a-day install count, together: the
        /// switch, what counts, the installation's number, and the
        /// reviews people left on the web.
        private Control InstallCountSection()
        {
            var p = Preferences.Shared;
            // This footnote is visible only while counting is off. Both the toggle's setter and
            // the callback handed to _form.OnRefresh set it from the same preference.
            var needsCounting = Footnote(Strings.InstallCount_NeedsCounting);
            var section = Form.Section(null, [
                _form.Toggle(Strings.InstallCount_Toggle, () => p.CountInstallation,
                    v =>
                    {
                        p.CountInstallation = v;
                        needsCounting.IsVisible = !v;
                    }),
                Form.Caption(Strings.InstallCount_Footer),
                InstallationIdRow(),
                WebReviewRow(),
            ], Strings.InstallCount_IdFooter);
            _form.OnRefresh(() => needsCounting.IsVisible = !p.CountInstallation);
            // Appended to the section's children after the rows that were passed to Form.Section.
            section.Children.Add(needsCounting);
            return section;
        }

        private static TextBlock Footnote(string text) => new()
        {
            Text = text, FontSize = 11.5, Foreground = Palette.SecondaryText,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 4, 0),
        };

        /// The installation's number, to read aloud or copy.
        private static Control InstallationIdRow()
        {
            var id = AppInstallCount.Id;
            var number = new SelectableTextBlock
            {
                Text = id, FontFamily = new FontFamily("monospace"), FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0),
            };
            AutomationProperties.SetName(number, Strings.InstallCount_IdLabel);
            Button? copy = null;
            copy = new Button { Content = Strings.InstallCount_Copy, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(copy, Strings.InstallCount_Copy);
            copy.Click += async (_, _) =>
            {
                // The clipboard comes from the top level holding the button. If the button is in
                // none, the click does nothing.
                var clipboard = TopLevel.GetTopLevel(copy)?.Clipboard;
                if (clipboard is null) return;
                // A failed copy is logged, and the label is not switched to the copied text.
                try { await clipboard.SetTextAsync(id); }
                catch (Exception ex) { Log.Write(ex, "clipboard"); return; }
                // The button reads as copied for 1.5 seconds, then reverts on the UI thread via
                // the dispatcher timer.
                copy.Content = Strings.InstallCount_Copied;
                Action reset = () => copy.Content = Strings.InstallCount_Copy;
                DispatcherTimer.RunOnce(reset, TimeSpan.FromSeconds(1.5));
            };
            var text = new StackPanel();
            text.Children.Add(Form.Label(Strings.InstallCount_IdLabel));
            text.Children.Add(number);
            return Form.Row(text, copy);
        }

        /// Opens the page where people can leave a review on the web.
        private static Control WebReviewRow()
            => Form.Button(Strings.InstallCount_WebReview,
                () => FileManager.Open(AppInstallCount.ReviewAddress.OriginalString),
                "\uF45B");

        /// Opens the review window; turned off once a review is sent.
        private static Button ReviewButton()
        {
            var button = Form.Button(Reviews.CommandTitle, ReviewWindow.ShowSingle, "\uF5D3");
            void Refresh()
            {
                // Content is rebuilt each time with the icon and title, and the button is disabled
                // once Reviews.Sent is true.
                button.Content = Icons.Label("\uF5D3", Reviews.CommandTitle);
                button.IsEnabled = !Reviews.Sent;
            }
            Refresh();
            // On the Dispatcher: the send happens elsewhere, and a
            // notification can arrive from other threads.
            Action changed = () => Dispatcher.UIThread.Post(Refresh);
            // Reviews.Changed is a static event, so its delegate would keep this button alive.
            // Unsubscribing on detach stops buttons from earlier page rebuilds or a closed window
            // being refreshed.
            Reviews.Changed += changed;
            button.DetachedFromVisualTree += (_, _) => Reviews.Changed -= changed;
            return button;
        }

        private Control RecordingPage()
        {
            var p = Preferences.Shared;
            // Only microphones with a PulseName are offered, and that name is both the stored
            // value and the key for the display name. A leading null means the default device.
            var micCodes = new List<string?> { null };
            micCodes.AddRange(GStreamer.Microphones().Where(m => m.PulseName is not null).Select(m => m.PulseName));
            var micNames = GStreamer.Microphones().Where(m => m.PulseName is not null).ToDictionary(m => m.PulseName!, m => m.Name);
            var camCodes = new List<string?> { null };
            // Cameras are keyed by V4l2Path, and a leading null means the first camera.
            camCodes.AddRange(GStreamer.Cameras().Select(c => c.V4l2Path));
            var camNames = GStreamer.Cameras().ToDictionary(c => c.V4l2Path!, c => c.Name);

            // This is read once when the page is built, and picks which caption is shown.
            var canListen = InputDevices.CanRead;
            return Page(
                Form.Section(Strings.Settings_Recording, [
                    _form.Picker(Strings.Settings_FrameRate, FrameRates.Standard,
                        f => string.Format(Strings.Export_Fps, f),
                        () => p.DisplayFrameRates.TryGetValue("default", out var f) ? f : FrameRates.Default,
                        f =>
                        {
                            p.DisplayFrameRates["default"] = f;
                            // Writing a dictionary entry is not a property assignment, so the
                            // change is announced explicitly by property name.
                            p.Changed(nameof(Preferences.DisplayFrameRates));
                        }),
                    Form.Caption(Strings.Settings_FrameRateNote),
                    _form.Picker(Strings.Settings_Countdown, new[] { 0, 3, 5, 10 },
                        s => s == 0 ? Strings.Settings_Off : string.Format(Strings.Settings_Seconds, s),
                        () => p.Countdown, s => p.Countdown = s),
                    _form.Picker(Strings.Home_Microphone, micCodes,
                        m => m is null ? Strings.Settings_DefaultDevice : micNames.GetValueOrDefault(m, m),
                        () => p.MicrophoneDevice, m => p.MicrophoneDevice = m),
                    _form.Picker(Strings.Home_Camera, camCodes,
                        c => c is null ? Strings.Settings_FirstCamera : camNames.GetValueOrDefault(c, c),
                        () => p.CameraDevice, c => p.CameraDevice = c),
                    _form.Toggle(Strings.Settings_HideControlBar,
                        () => p.HideControlBar, v => p.HideControlBar = v),
                    Form.Caption(Strings.Settings_HideControlBarNote),
                    Form.Button(Strings.Settings_ForgetDisplay, () => ScreenCast.ForgetChoice(),
                        null, Strings.Settings_ForgetDisplayHelp),
                ]),
                Form.Section(Strings.Settings_ClicksAndKeys, [
                    Form.Caption(canListen ? Strings.Settings_InputReadable : Strings.Settings_InputNotReadable),
                    _form.Toggle(Strings.Settings_RecordTyping, () => p.RecordTyping, v => p.RecordTyping = v),
                    Form.Caption(Strings.Settings_RecordTypingNote),
                    _form.Toggle(Strings.Settings_RecordShortcuts, () => p.RecordShortcuts, v => p.RecordShortcuts = v),
                    Form.Caption(Strings.Settings_RecordShortcutsNote),
                ]));
        }

        private Control NewProjects()
        {
            var p = Preferences.Shared;
            WrapPanel swatches = new();
            // Reads the preference again on every call, so each control sees the latest style.
            ProjectStyle current() => p.NewProjectStyle;
            // Reads the style, lets the caller change one field, and assigns it back to the
            // preference so the change is stored.
            void Change(Action<ProjectStyle> change)
            {
                var style = current();
                change(style);
                p.NewProjectStyle = style;
            }
            // One swatch per look. Its border takes the accent colour when the current style
            // HasLook of that look.
            foreach (var look in LookLibrary.All)
            {
                var button = new StackPanel
                {
                    Margin = new Thickness(0, 0, 10, 10), Spacing = 4,
                    Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
                    Children =
                    {
                        new Border
                        {
                            Width = 90, Height = 40, CornerRadius = new CornerRadius(6),
                            ClipToBounds = true,
                            Child = new LookSwatch(look.Style),
                            BorderThickness = new Thickness(2.5),
                            BorderBrush = current().HasLook(look.Style) ? Palette.Accent : Brushes.Transparent,
                        },
                        new TextBlock { Text = look.Name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                };
                // The last look chosen: new projects come out that way.
                button.PointerPressed += (_, _) =>
                {
                    // The style with this look applied is stored, and the page is rebuilt so the
                    // accent border moves to the picked swatch.
                    p.NewProjectStyle = current().ApplyingLook(look.Style);
                    ShowPage();
                };
                swatches.Children.Add(button);
            }
            return Page(
                Form.Section(Strings.Settings_NewProjects, [
                    Form.Caption(Strings.Settings_NewProjectsIntro),
                    swatches,
                ]),
                Form.Section(Strings.Zoom_Header, [
                    _form.Toggle(Strings.Zoom_OnClicks, () => current().AutoZoom, v => Change(s => s.AutoZoom = v)),
                    _form.Slider(Strings.Zoom_Depth, () => current().ZoomDepth, v => Change(s => s.ZoomDepth = v), 1.2, 3, "%.1fx", 1),
                    _form.Picker(Strings.Zoom_Effect, Enum.GetValues<ZoomEffect>(),
                        e => Localization.Title(e), () => current().ZoomEffect, v => Change(s => s.ZoomEffect = v)),
                    _form.Slider(Strings.Zoom_MotionBlur, () => current().MotionBlur, v => Change(s => s.MotionBlur = v), 0, 1, "%.0f%%", 100),
                ]),
                Form.Section(Strings.Sound_ClicksHeader, [
                    _form.Toggle(Strings.Sound_Clicks, () => current().ClickSounds, v => Change(s => s.ClickSounds = v)),
                    _form.Toggle(Strings.Sound_Typing, () => current().TypingSounds, v => Change(s => s.TypingSounds = v)),
                    _form.Slider(Strings.Sound_Volume, () => current().SoundVolume, v => Change(s => s.SoundVolume = v), 0, 1, "%.0f%%", 100),
                ]),
                Form.Button(Strings.Settings_StandardLook, () =>
                {
                    // Clearing the stored JSON returns new projects to the standard look, and the
                    // rebuild shows it.
                    p.NewProjectStyleJson = null;
                    ShowPage();
                }));
        }

        private Control Sounds()
        {
            var p = Preferences.Shared;
            // The picker reads ClickSoundChoice but writes ClickSound as a key from
            // BuiltInSounds.Key. After the write it resets the sound library, plays the new sound,
            // and rebuilds so the summary caption follows.
            var click = _form.Picker(Strings.Settings_Click, Enum.GetValues<ClickSound>(),
                c => Localization.Title(c), () => p.ClickSoundChoice,
                c =>
                {
                    p.ClickSound = BuiltInSounds.Key(c);
                    SoundLibrary.Reset(); SoundPreview.Click(BuiltInSounds.Folder(c));
                    ShowPage();
                });
            // Typing sounds follow the same steps as clicks: store the key, reset, preview,
            // rebuild.
            var typing = _form.Picker(Strings.Settings_Typing, Enum.GetValues<TypingSound>(),
                t => Localization.Title(t), () => p.TypingSoundChoice,
                t =>
                {
                    p.TypingSound = BuiltInSounds.Key(t);
                    SoundLibrary.Reset(); SoundPreview.Typing(BuiltInSounds.Folder(t));
                    ShowPage();
                });
            return Page(
                Form.Section(Strings.Settings_Sounds, [
                    Form.Row(click, Form.IconButton("\uF606", () => SoundPreview.Click(BuiltInSounds.Folder(p.ClickSoundChoice)), Strings.Settings_Listen)),
                    Form.Caption(Localization.Summary(p.ClickSoundChoice)),
                    Form.Row(typing, Form.IconButton("\uF606", () => SoundPreview.Typing(BuiltInSounds.Folder(p.TypingSoundChoice)), Strings.Settings_Listen)),
                    Form.Caption(Localization.Summary(p.TypingSoundChoice)),
                ], Strings.Settings_SoundsFooter),
                Form.Section(Strings.Settings_OwnClick, [ownSound(SoundGroup.Click)]),
                Form.Section(Strings.Settings_OwnTyping, [ownSound(SoundGroup.Typing)],
                    Strings.Settings_OwnSoundsFooter));

            // This local function is declared after the return statement that calls it, which C#
            // permits for local functions.
            Control ownSound(SoundGroup group)
            {
                var current = SoundLibrary.CustomName(group);
                var stack = new StackPanel { Spacing = 6 };
                // The caption shows the custom sound's name, or a no-custom-sound note when
                // CustomName returns null.
                stack.Children.Add(Form.Caption(current is null
                    ? Strings.Settings_OwnSoundNone
                    : string.Format(Strings.Settings_OwnSoundUsing, current)));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(Form.Button(Strings.Settings_ChooseSound, async () =>
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = group == SoundGroup.Click ? Strings.Settings_ChooseClickPrompt : Strings.Settings_ChooseKeyPrompt,
                        FileTypeFilter = [new FilePickerFileType(Strings.Files_Audio) { Patterns = new[] { "*.wav", "*.mp3", "*.m4a", "*.ogg", "*.flac", "*.aiff", "*.caf" } }],
                    });
                    // A cancelled picker or a file with no local path ends here, without a
                    // rebuild.
                    if (files.Count == 0) return;
                    var path = files[0].TryGetLocalPath();
                    if (path is null) return;
                    try
                    {
                        await SoundLibrary.ImportAsync(path, group);
                        // After a successful import, the preview plays with a null folder.
                        if (group == SoundGroup.Click) SoundPreview.Click(null); else SoundPreview.Typing(null);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        await MessageDialog.ShowAsync(this, string.Format(Strings.Settings_NotASound, Path.GetFileName(path)),
                            "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    ShowPage();
                }));

                // Offered only while a custom sound exists; removing it and rebuilding brings back
                // the none caption.
                if (current is not null) row.Children.Add(Form.Button(Strings.Settings_UseBuiltIn, () =>
                {
                    SoundLibrary.RemoveCustom(group);
                    ShowPage();
                }));
                stack.Children.Add(row);
                return stack;
            }
        }

        private Control CaptionsPage()
        {
            var p = Preferences.Shared;
            // When no transcriber program is found, the page says so but still lets a model be
            // picked and downloaded.
            var engine = Transcriber.Program;
            List<Control> content =
            [
                Form.Caption(Strings.Settings_CaptionsIntro),
                Form.Caption(engine is null ? Strings.Captions_NotInstalled : string.Format(Strings.Settings_WhisperFound, engine)),
                _form.Picker(Strings.Settings_CaptionModel,
                    Transcriber.Models, m => string.Format(Strings.Settings_ModelName, m.Name, m.Megabytes)
                        + (Transcriber.HasModel(m) ? " ✓" : ""), () => Transcriber.Chosen, m =>
                {
                    p.CaptionModel = m.Name;
                    ShowPage();
                }),
            ];

            var progress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false };
            content.Add(progress);
            var chosen = Transcriber.Chosen;
            // A missing model gets a download button, and a present one gets a remove button.
            if (!Transcriber.HasModel(chosen))
            {
                content.Add(Form.Button(string.Format(Strings.Settings_Download, chosen.Name), async () =>
                {
                    // A second press while _download is set does nothing.
                    if (_download is not null) return;
                    progress.IsVisible = true;
                    var download = _download = new CancellationTokenSource();
                    try
                    {
                        // Progress may be reported off the UI thread, so each value is posted to
                        // the dispatcher before it reaches the bar.
                        await Transcriber.DownloadAsync(chosen, v => Dispatcher.UIThread.Post(() => progress.Value = v), download.Token);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex, "settings: downloading the " + chosen.Name + " model");
                        // After a failure, a leftover ".part" file beside the model path is
                        // removed. An IOException there is ignored so the error message still
                        // shows.
                        try { File.Delete(Transcriber.ModelPath(chosen) + ".part"); } catch (IOException) { }
                        await MessageDialog.ShowAsync(this, ex.Message,
                            "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // Cleanup runs after success and failure alike, and the rebuild shows the
                    // model as present or still missing.
                    download.Dispose();
                    _download = null;
                    ShowPage();
                }));
            }
            else
            {
                content.Add(Form.Button(Strings.Settings_RemoveModel, () =>
                {
                    // An IOException on delete is ignored, and the rebuild shows whichever button
                    // now applies.
                    try { File.Delete(Transcriber.ModelPath(chosen)); }
                    catch (IOException) { }
                    ShowPage();
                }));
            }
            content.Add(Form.Link(Strings.Settings_ShowModels, () =>
            {
                // The folder is created first so there is always something to open.
                Directory.CreateDirectory(AppInfo.ModelsFolder);
                FileManager.OpenFolder(AppInfo.ModelsFolder);
            }));
            return Page(Form.Section(Strings.Settings_Captions, content, Strings.Settings_CaptionsFooter));
        }

        private Control Storage()
        {
            var p = Preferences.Shared;
            // Builds one section: the displayed path plus change, show and reset buttons. Show
            // creates the folder before opening it.
            Control folder(string title, string path, Action choose, Action reset)
            {
                StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(Form.Button(Strings.Home_ChangeFolder, choose));
                row.Children.Add(Form.Button(Strings.Home_ShowFolder, () =>
                {
                    Directory.CreateDirectory(path);
                    FileManager.OpenFolder(path);
                }));
                row.Children.Add(Form.Button(Strings.Settings_UseStandard, reset));
                return Form.Section(title, [new SelectableTextBlock { Text = AppInfo.DisplayPath(path), TextWrapping = TextWrapping.Wrap }, row]);
            }
            return Page(
                folder(Strings.Settings_ProjectsFolder, p.ProjectsPath,
                    async () =>
                    {
                        // A cancelled picker leaves the preference alone. A new folder is stored,
                        // and both this page and the home window's listing are refreshed.
                        var path = await ChooseFolder(Strings.Settings_ProjectsFolder, p.ProjectsPath);
                        if (path is null) return;
                        p.ProjectsFolder = path;
                        ShowPage();
                        Home.HomeWindow.Reload();
                    },
                    () =>
                    {
                        // The everyday folder changes what the window lists: tell it.
                        p.ProjectsFolder = null;
                        // Clearing the preference returns to the standard folder.
                        ShowPage();
                        Home.HomeWindow.Reload();
                    }),
                folder(Strings.Settings_ExportFolder, p.ExportPath, async () =>
                {
                    var path = await ChooseFolder(Strings.Settings_ExportFolder, p.ExportPath);
                    // The export folder affects no listing, so only this page is rebuilt.
                    if (path is not null) { p.ExportFolder = path; ShowPage(); }
                }, () => { p.ExportFolder = null; ShowPage(); }),
                Form.Caption(string.Format(Strings.Settings_StorageNote, AppInfo.DisplayPath(AppInfo.StagingFolder), AppInfo.DisplayPath(AppInfo.SettingsFolder))));
        }

        private async Task<string?> ChooseFolder(string title, string start)
        {
            var provider = StorageProvider;
            var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
            // The picker starts at the current folder when the storage provider can resolve that
            // path.
            options.SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(start);
            var picked = await provider.OpenFolderPickerAsync(options);
            // Cancelling returns null, and so does a picked folder without a local path.
            return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
        }
    }
}
