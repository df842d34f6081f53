/*
 * Builds every page of the settings window and keeps at most one such window open at a time. Show
 * either creates the window from Config or brings the open one forward, and s_window holds it
 * until its Closed event clears it. Each section's page is built on demand by a factory that
 * Config wraps so that building a page also records it in s_last, which becomes the starting page
 * the next time the window opens without a named section. Pages read and write Preferences.Shared
 * directly. Most are wrapped in SettingsParts.Rebuildable, so an action changes a preference and
 * then calls rebuild() to redraw the page from the new state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelsaRel.SettingsKit;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Media;
using TorveTra.Platform;
using static TorveTra.Platform.GStreamer;
using TorveTra.Recording;
using TorveTra.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorveTra.Settings;

/// <summary>All <see cref="SettingsConfig"/> pages. Per-user settings only.</summary>
public static class SettingsPages {
    /// <summary>
    /// The window's starting size, which Show applies to each new window.
    /// </summary>
    public const double DefaultWidth = 780, DefaultHeight = 560;

    /// <summary>
    /// Each member maps to a link id through Id, a localized title through Title and an icon
    /// through Glyph, and Parse maps a link name back to a member.
    /// </summary>
    public enum Section { General, Recording, NewProjects, Sounds, Captions, Storage, About }
    /// <summary>
    /// Read once, when the class is first used, so the General page can tell whether the language
    /// chosen since then differs from the one the app is running in.
    /// </summary>
    private static readonly string s_startLanguage = Preferences.Shared.Language;
    /// <summary>
    /// The section whose page was built most recently. Show opens at it when no section is named,
    /// so a reopened window returns to where it was left.
    /// </summary>
    private static Section s_last = Section.General;
    internal static Section Last => s_last;

    /// <summary>Opens a link in the system app; tests replace this to stay hermetic.</summary>
    internal static Action<string> OpenUrl { get; set; } = FileManager.Open;

    /// <summary>Back to the page Settings starts on. Tests set <see cref="Last"/> by opening a page
    /// and then closing it, and without this a later test would meet that leftover.</summary>
    internal static void ResetForTests() {
        // The Closed handler compares against the window it captured, so clearing s_window here
        // still leaves the field null afterwards.
        s_window?.Close();
        s_window = null;
        s_last = Section.General;
    }

    /// <summary>
    /// Any value without its own arm, About included, gets "about". These ids are what
    /// SettingsWindow is opened with and what View.Current.Id is compared against.
    /// </summary>
    public static string Id(Section section) => section switch {
        Section.General => "general",
        Section.Recording => "recording",
        Section.NewProjects => "newProjects",
        Section.Sounds => "sounds",
        Section.Captions => "captions",
        Section.Storage => "storage",
        _ => "about",
    };
    /// <summary>The section a link names, ignoring case, with dashes and underscores allowed
    /// like <c>new-projects</c>. Null for anything the app does not have.</summary>
    public static Section? Parse(string name) {
        // A null, empty or blank name names no section.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Dashes and underscores are stripped before comparing with the enum names, so
        // "new-projects" becomes "newprojects", which matches NewProjects ignoring case.
        var plain = name.Trim().Replace("-", "").Replace("_", "");
        // The cast to a nullable makes FirstOrDefault yield null when nothing matches, rather than
        // the first enum member, General.
        return Enum.GetValues<Section>().Cast<Section?>()
            .FirstOrDefault(s => s!.Value.ToString().Equals(plain, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Localized titles for the sidebar and the page header. As in Id, the default arm covers
    /// About.
    /// </summary>
    public static string Title(Section section) => section switch {
        Section.General => Strings.Settings_General,
        Section.Recording => Strings.Settings_Recording,
        Section.NewProjects => Strings.Settings_NewProjects,
        Section.Sounds => Strings.Settings_Sounds,
        Section.Captions => Strings.Settings_Captions,
        Section.Storage => Strings.Settings_Storage,
        _ => Strings.Settings_About,
    };
    /// <summary>
    /// Every section's icon comes from the same regular icon set. The default arm is About's icon.
    /// </summary>
    private static SettingsIcon Glyph(Section section) => SettingsIcon.Glyph(section switch {
        Section.General => "\uF6AA", Section.Recording => "\uF662", Section.NewProjects => "\uEE38",
        Section.Sounds => "\uEB43", Section.Captions => "\uF2E3", Section.Storage => "\uF419",
        _ => "\uF4A4",
    }, Icons.Regular);

    /// <summary>
    /// The single open settings window, or null when none is open. Show, IsOpen and Current all
    /// read it.
    /// </summary>
    private static SettingsWindow s_window;
    /// <summary>The open settings window, for the native window shell to parent dialogs on.</summary>
    public static SettingsWindow Current => s_window;

    /// <summary>Shows Settings, or brings the open window forward at the given section.</summary>
    public static void Show(Section? section = null) {
        // A window is already open, so no second one is created. It is only switched to the
        // requested section and presented.
        if (s_window is { } open) {
            // The page is switched only when a section is named and differs from the one showing,
            // so the current page is not rebuilt for nothing.
            if (section is { } s && open.View.Current.Id != Id(s)) open.View.Show(Id(s));
            WindowHelpers.Present(open);
            return;
        }

        // Declared before the window exists, because the config's pages need an owner for dialogs
        // and pickers. The lambda passed to Config reads this variable when a page runs, by which
        // time it holds the window.
        SettingsWindow window = null;
        var config = Config(() => window);
        // Opens at the requested section, or else at the last page that was built.
        var panel = new SettingsWindow(config, Id(section ?? s_last)) {
            Title = Strings.Settings_Title, Width = DefaultWidth, Height = DefaultHeight,
        };
        window = panel;
        AppIcons.Apply(panel);
        // Keep Studio's accent over the kit's colours.
        SettingsParts.FluentInKitColours(panel, config.Accent);
        // A separate capture of this window, so the Closed handler can tell whether s_window still
        // points at it.
        var opened = window;
        // Clears s_window only if it still holds this window. A window closed after another has
        // taken its place must not wipe out the newer reference.
        panel.Closed += (_, _) => { if (s_window == opened) s_window = null; };
        // Set only after the window is fully set up, so IsOpen and Current never see a half-built
        // window.
        s_window = panel;
        WindowHelpers.Present(panel);
    }
    /// <summary>Opens settings at the pane named by a link; unrecognised names just open settings.</summary>
    public static void Show(string section) => Show(Parse(section));

    /// <summary>Ctrl+, opens Settings from every open window. Idempotent.</summary>
    internal static void InstallShortcut() {
        // A class handler lasts for the life of the process, so the flag keeps repeated calls from
        // adding a second handler that would open settings twice.
        if (s_shortcut) return;
        s_shortcut = true;
        // A class handler on Window reaches every window, including ones opened later, with no
        // need to hook each window.
        InputElement.KeyDownEvent.AddClassHandler<Window>((_, e) => {
            // The modifiers must equal Control exactly, so Ctrl+Shift+Comma and other combinations
            // pass through. An event already handled by a control is left alone.
            if (e.Handled || e.Key != Key.OemComma || e.KeyModifiers != KeyModifiers.Control) return;
            // Marked handled before Show, so a bubbling route does not act on the same key press
            // again.
            e.Handled = true;
            Show();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }
    /// <summary>
    /// Set by InstallShortcut the first time it runs.
    /// </summary>
    private static bool s_shortcut;

    /// <summary>
    /// True from the moment Show stores a window until that window's Closed event clears it.
    /// </summary>
    public static bool IsOpen => s_window is not null;

    // --- Panes ----------------------------------------------------------------

    /// <summary>The settings window's pages, texts and app info.</summary>
    internal static SettingsConfig Config(Func<Window> owner) {
        // Wraps each page factory so that building a page also records its section in s_last
        // through Shown.
        SettingsSection Make(Section section, Func<SettingsContext, Control> page)
            => new(Id(section), Title(section), Glyph(section), context => Shown(section, page(context)));
        // The review language is read once here and used for every link in the app info below.
        var language = Reviews.Language();
        // The config is built fresh for each new window, so each window gets link lists, titles
        // and review state as they are now.
        return new SettingsConfig {
            Sections = [
                Make(Section.General, _ => GeneralPage(owner)),
                Make(Section.Recording, _ => RecordingPage()),
                Make(Section.NewProjects, _ => NewProjectsPage()),
                Make(Section.Sounds, _ => SoundsPage(owner)),
                Make(Section.Captions, _ => CaptionsPage(owner)),
                Make(Section.Storage, _ => StoragePage(owner)),
                Make(Section.About, AboutPage),
            ],
            Texts = new SettingsTexts {
                Close = Strings.Settings_Close, Settings = Strings.Settings_WindowTitle,
                Sections = Strings.Settings_Sections, Coffee = Strings.Settings_BuyCoffee,
                VersionFormat = Strings.About_Version,
                Links = Strings.Settings_Links,
                Privacy = Strings.Settings_Privacy,
                PrivacyLabel = Strings.Settings_PrivacyHeadline,
                PrivacyText = Strings.Settings_PrivacyText,
            },
            App = new SettingsAppInfo {
                Icon = AppIcons.For(dark: false), IconDark = AppIcons.For(dark: true),
                Name = "Studio", Version = AppInfo.Version, Description = Strings.About_Summary,
                CoffeeUrl = StudioWeb.Coffee(language),
                Links = AboutLinks(language, Reviews.Sent),
                PrivacyPolicy = new SettingsLinkItem(Strings.Settings_PrivacyPolicy, StudioWeb.Privacy(language)),
            },
            OpenUrl = url => OpenUrl(url),
            Accent = Palette.StudioAccent,
        };
    }
    /// <summary>The About pane's links, in the order its toolbar shows them.</summary>
    internal static IReadOnlyList<SettingsLinkItem> AboutLinks(string language, bool reviewSent) => [
        new("belsarel.com", StudioWeb.Home(language)),
        new(Strings.Menu_WelcomeGuide, Guide: WelcomeWindow.ShowSingle),
        new(Strings.Update_WhatsNew, StudioWeb.WhatsNew(language)),
        new(Strings.Settings_Support, StudioWeb.Support(language)),
        // The review link shows only while no review has been sent.
        .. reviewSent ? [] : new SettingsLinkItem[] { new(Strings.Review_Command, Guide: ReviewWindow.ShowSingle) },
        new(Strings.Settings_BuyCoffee, StudioWeb.Coffee(language)),
    ];

    /// <summary>
    /// Runs every time a section's page is built, including rebuilds, and records the section so
    /// the next window opens on it.
    /// </summary>
    private static Control Shown(Section section, Control page) { s_last = section; return page; }
    // --- General -----------------------------------------------------------------
    // Rebuildable so the sync row can rebuild the page when its state changes.
    private static Control GeneralPage(Func<Window> owner) => SettingsParts.Rebuildable(rebuild => {
        // The General page rebuilds itself through rebuild, for example when the sync group
        // changes state. Every row reads the current preference values again on each rebuild.
        var preferences = Preferences.Shared;
        // Appearance is offered as System, Light or Dark, and any other value is labelled as
        // System.
        var appearance = SettingsParts.Choice(
            new[] { Appearance.System, Appearance.Light, Appearance.Dark },
            a => a switch { Appearance.Light => Strings.Settings_Light, Appearance.Dark => Strings.Settings_Dark, _ => Strings.Settings_System },
            preferences.Appearance, a => preferences.Appearance = a, width: 160);
        // The leading null stands for following the system language. The entries after it are the
        // codes of the app's own languages.
        var languageOptions = new List<string?> { null };
        languageOptions.AddRange(AppLanguage.Languages.Select(l => l.Code));
        // The restart note and button are built first, so the language choice below can show or
        // hide them.
        var restart = SettingsUi.Row(Strings.Settings_LanguageNote, null,
            SettingsUi.Button(Strings.Settings_RestartNow, App.Restart));
        // Visible only when the stored language differs from the one read at startup. Choosing the
        // starting language again hides the note once more.
        restart.IsVisible = preferences.Language != s_startLanguage;
        // A null code is shown as the system language, and any other code as the name of its
        // language. A stored code that is not in AppLanguage.Languages would make First throw.
        var language = SettingsParts.Choice(languageOptions,
            c => c is null ? Strings.Settings_SystemLanguage
                : AppLanguage.Languages.First(l => l.Code == c).Name,
            preferences.Language,
            c => { preferences.Language = c; restart.IsVisible = c != s_startLanguage; }, width: 160);
        // This note is shown only while installation counting is off. The counting switch below
        // toggles it in place, with no rebuild.
        var needsCounting = SettingsUi.Note(Strings.InstallCount_NeedsCounting, SettingsTone.Muted);
        needsCounting.IsVisible = !preferences.CountInstallation;
        return SettingsUi.Page([
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.Settings_Appearance, null, appearance),
                SettingsUi.Row(Strings.Settings_Language, null, language),
                restart,
            ]),
            SettingsSyncGroup.Build(owner, rebuild),
            SettingsUi.Group(Strings.Settings_Learning, [
                SettingsUi.Row(Strings.Menu_WelcomeGuide, null,
                    SettingsUi.Button(Strings.Settings_Show, WelcomeWindow.ShowSingle)),
                SettingsUi.Row(Strings.Menu_StudioHelp, null,
                    SettingsUi.Button(Strings.Settings_OpenHelp, () => HelpWindow.ShowSingle())),
            ]),
            SettingsUi.Group(Strings.Update_Section, [
                SettingsUi.Row(Strings.Update_CheckAutomatically, null,
                    SettingsUi.Switch(preferences.CheckForUpdates, on => Preferences.Shared.CheckForUpdates = on)),
                UpdateStatusRow(),
            ], [Strings.Update_Note]),
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.InstallCount_Toggle, Strings.InstallCount_Footer,
                    SettingsUi.Switch(preferences.CountInstallation,
                        on => { Preferences.Shared.CountInstallation = on; needsCounting.IsVisible = !on; })),
                InstallationIdRow(),
                WebReviewRow(),
            ], [Strings.InstallCount_IdFooter]),
            needsCounting,
            SettingsUi.Group(Strings.Settings_Review, [ReviewRow()]),
        ]);
    });

    /// <summary>The installed version as the row title with Check Now and Update Now trailing.
    /// Studio's Updater stays the only update code; builds without one disable Check Now.
    /// The label is announced politely so a finished check is heard.</summary>
    private static Control UpdateStatusRow() {
        // Both buttons are handed to the updater, which wires up their behaviour and text. Neither
        // is given a click handler here.
        var check = SettingsUi.Button(Strings.Update_CheckNow);
        var act = SettingsUi.Button(Strings.Update_Now, null, SettingsButtonKind.Primary);
        // The row label starts out as the installed version. The updater gets the label so it can
        // replace that text with the status of a check.
        var row = SettingsUi.Row($"Studio {AppInfo.Version}", null,
            SettingsUi.Buttons(check, act));
        AutomationProperties.SetLiveSetting(row.Label, AutomationLiveSetting.Polite);
        // Without an updater, Check Now is disabled and Update Now is hidden by one chained
        // assignment.
        if (Updater.Shared is { } updater) updater.AttachSettings(row.Label, check, act);
        else { check.IsEnabled = act.IsVisible = false; }
        return row;
    }

    /// <summary>Copy button plus a selectable field; a clipboard failure is logged, not thrown.</summary>
    private static Control InstallationIdRow() {
        // The id is read once, when the row is built. Both the copy button and the field use this
        // value.
        var id = AppInstallCount.Id;
        var copy = SettingsUi.Button(Strings.InstallCount_Copy);
        copy.Click += async (_, _) => {
            // With no top level or clipboard, the click does nothing and the button text stays as
            // it is.
            var clipboard = TopLevel.GetTopLevel(copy)?.Clipboard;
            if (clipboard is null) return;
            // A clipboard failure is logged and the method returns early, so the button never
            // claims the id was copied.
            try { await clipboard.SetTextAsync(id); } catch (Exception e) { Log.Write(e, "clipboard"); return; }
            // After a successful copy the button reads Copied for 1.5 seconds and then reverts. A
            // second click in that time starts another timer of its own.
            copy.Text = Strings.InstallCount_Copied;
            Action revert = () => copy.Text = Strings.InstallCount_Copy;
            DispatcherTimer.RunOnce(revert, TimeSpan.FromSeconds(1.5));
        };
        // The id sits in a selectable field, so it can also be copied by hand.
        var box = SettingsUi.PathBox(id);
        // The field gets the same accessible name as the row label, so a screen reader identifies
        // it.
        AutomationProperties.SetName(box.Text, Strings.InstallCount_IdLabel);
        return SettingsUi.Row(Strings.InstallCount_IdLabel, null, copy, box);
    }

    /// <summary>
    /// Both buttons go through OpenUrl, so a test that replaces it catches these links too.
    /// OriginalString passes each address exactly as it was written.
    /// </summary>
    private static Control WebReviewRow() => SettingsUi.Row(null, null, SettingsUi.Buttons(
        SettingsUi.Button(Strings.Ideas_Suggest, () => OpenUrl(AppInstallCount.IdeaAddress.OriginalString)),
        SettingsUi.Button(Strings.InstallCount_WebReview, () => OpenUrl(AppInstallCount.ReviewAddress.OriginalString))));

    /// <summary>The review row's button: its text follows <see cref="Reviews.CommandTitle"/> and it
    /// is disabled once a review has been sent.</summary>
    private static Control ReviewRow() {
        // The button's text and enabled state come from Reviews when it is built and on every
        // Refresh.
        var button = SettingsUi.Button(Reviews.CommandTitle, ReviewWindow.ShowSingle);
        void Refresh() {
            button.Text = Reviews.CommandTitle;
            button.IsEnabled = !Reviews.Sent;
        }
        // Applied once at build time, so the button is correct before it is first attached.
        Refresh();
        // Refresh is posted to the UI thread, so it runs there whichever thread raises
        // Reviews.Changed.
        void Changed() => Dispatcher.UIThread.Post(Refresh);
        // Subscribed only while the button is on screen, so a closed window is not kept alive.
        button.AttachedToVisualTree += (_, _) => { Reviews.Changed += Changed; Refresh(); };
        // Unsubscribing on detach stops the static Reviews.Changed event from holding the button,
        // and with it the window.
        button.DetachedFromVisualTree += (_, _) => Reviews.Changed -= Changed;
        return SettingsUi.Row(null, Strings.Settings_ReviewNote, button);
    }

    // --- Recording ---------------------------------------------------------------
    private static Control RecordingPage() {
        // The device lists are read once, when the page is built. A device plugged in later shows
        // up only when the page is built again.
        var preferences = Preferences.Shared;
        // Microphones without a PulseName cannot be stored as a choice, so they are left out.
        var mics = Microphones().Where(m => m.PulseName is not null).ToList();
        // The leading null stands for the default device. Distinct keeps one entry per name even
        // when several microphones share it.
        var micOptions = new List<string?> { null }.Concat(mics.Select(m => m.PulseName).Distinct()).ToList();
        // When several microphones share a PulseName, the label uses the first one's display name.
        var micNames = mics.GroupBy(m => m.PulseName)
            .ToDictionary(g => g.Key!, g => g.First().Name);

        var cams = Cameras();
        // Cameras are keyed by their device path, and the leading null stands for the first
        // camera.
        var camOptions = new List<string?> { null }.Concat(cams.Select(c => c.V4l2Path).Distinct()).ToList();
        var camNames = cams.GroupBy(c => c.V4l2Path!)
            .ToDictionary(g => g.Key, g => g.First().Name);

        // Each switch and choice writes its preference as soon as it changes. The Recording page
        // has no rebuild.
        return SettingsUi.Page([
            SettingsUi.Group(Strings.Settings_Video, [
            SettingsUi.Row(Strings.Settings_FrameRate, null, SettingsParts.Choice(FrameRates.Standard, SettingsParts.Fps,
                preferences.DisplayFrameRates.TryGetValue("default", out var dfr) ? dfr : FrameRates.Default,
                f => { preferences.DisplayFrameRates["default"] = f; preferences.Changed(nameof(Preferences.DisplayFrameRates)); }, width: 120)),
            SettingsUi.Row(Strings.Settings_Countdown, null, SettingsParts.Choice(new[] { 0, 3, 5, 10 },
                s => s == 0 ? Strings.Settings_Off : string.Format(Strings.Settings_Seconds, s),
                preferences.Countdown, s => preferences.Countdown = s, width: 120)),
            SettingsUi.Row(Strings.Settings_HideControlBar, Strings.Settings_HideControlBarNote,
                SettingsUi.Switch(preferences.HideControlBar, v => preferences.HideControlBar = v)),
            SettingsUi.Row(null, Strings.Settings_ForgetDisplayHelp,
                SettingsUi.Button(Strings.Settings_ForgetDisplay, () => ScreenCast.ForgetChoice())),
            ], [Strings.Settings_FrameRateNote]),
            SettingsUi.Group(Strings.Home_Camera, [
                SettingsUi.Row(Strings.Settings_RecordCamera, null, SettingsUi.Switch(preferences.Camera, v => preferences.Camera = v)),
                SettingsUi.Row(Strings.Home_Camera, null, SettingsParts.Choice(camOptions,
                    c => c is null ? Strings.Settings_FirstCamera : camNames.GetValueOrDefault(c!, c!),
                    preferences.CameraDevice, c => preferences.CameraDevice = c, width: 160)),
            ]),
            SettingsUi.Group(Strings.Settings_Audio, [
                SettingsUi.Row(Strings.Settings_RecordComputerAudio, null, SettingsUi.Switch(preferences.SystemAudio, v => preferences.SystemAudio = v)),
                SettingsUi.Row(Strings.Settings_RecordMicrophone, null, SettingsUi.Switch(preferences.Microphone, v => preferences.Microphone = v)),
                SettingsUi.Row(Strings.Home_Microphone, null, SettingsParts.Choice(micOptions,
                    m => m is null ? Strings.Settings_DefaultDevice : micNames.GetValueOrDefault(m!, m!),
                    preferences.MicrophoneDevice, m => preferences.MicrophoneDevice = m, width: 160)),
            ]),
            SettingsUi.Group(Strings.Settings_ClicksAndKeys, [
                SettingsUi.Row(Strings.Settings_RecordTyping, Strings.Settings_RecordTypingNote,
                    SettingsUi.Switch(preferences.RecordTyping, v => preferences.RecordTyping = v)),
                SettingsUi.Row(Strings.Settings_RecordShortcuts, Strings.Settings_RecordShortcutsNote,
                    SettingsUi.Switch(preferences.RecordShortcuts, v => preferences.RecordShortcuts = v)),
            ], [InputDevices.CanRead ? Strings.Settings_InputReadable : Strings.Settings_InputNotReadable]),
        ]);
    }

    // --- New projects --------------------------------------------------------------
    /// <summary>The look grid and the zoom and sound defaults every new project starts with.
    /// The wrap panel lets the look cards flow instead of overflowing. Rebuildable so a chosen
    /// look shows as chosen at once.</summary>
    private static Control NewProjectsPage() => SettingsParts.Rebuildable(rebuild => {
        // Style reads the stored style fresh each time. Change reads it, edits the copy and
        // assigns it back, and the assignment is what stores the edit. Changing the copy alone
        // would not.
        var p = Preferences.Shared;
        ProjectStyle Style() => p.NewProjectStyle;
        void Change(Action<ProjectStyle> change) { var style = Style(); change(style); p.NewProjectStyle = style; }

        // The wrap panel lets the look cards flow onto new lines instead of overflowing.
        var looks = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
        // One card is made for each look in the library. The card for the look the current style
        // already has gets an accent border, and the others keep a transparent border of the same
        // width, so all cards stay the same size.
        foreach (var chosen in LookLibrary.All) {
            var card = new Border {
                Width = 90, Height = 40, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                BorderThickness = new Thickness(2.5), Child = new LookSwatch(chosen.Style), BorderBrush = Brushes.Transparent,
            };
            // Only cards whose look the stored style already has are outlined. After a click,
            // rebuild() moves the outline to the new card.
            if (Style().HasLook(chosen.Style))
                SettingsColors.Bind(card, Border.BorderBrushProperty, "BelsaRelSettings.Accent");
            var name = new TextBlock { Text = chosen.Name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            SettingsColors.Bind(name, TextBlock.ForegroundProperty, "BelsaRelSettings.Text");
            var button = new Button {
                Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new StackPanel { Spacing = 4, Children = { card, name } },
            };
            // The card has no text of its own that a screen reader would use, so the button is
            // named after the look.
            AutomationProperties.SetName(button, chosen.Name);
            // Focus ring hugs the rounded card rather than the button's own rectangle.
            SettingsFocus.SetRadius(button, 6);
            // Applying a look starts from the current style, so the zoom and sound settings below
            // are kept unless the look itself changes them.
            button.Click += (_, _) => {
                p.NewProjectStyle = Style().ApplyingLook(chosen.Style);
                // Rebuilds the page so the highlighted card and every control below show the new
                // style.
                rebuild();
            };
            looks.Children.Add(button);
        }
        // Clearing the stored JSON returns new projects to the standard look. The rebuild then
        // shows that look's values.
        var resetStyle = SettingsUi.Button(Strings.Settings_StandardLook, () => {
            p.NewProjectStyleJson = null;
            rebuild();
        });
        // Aligned left, so the reset button does not stretch across the page.
        resetStyle.HorizontalAlignment = HorizontalAlignment.Left;

        // Every control on this page edits the stored new-project style through Change, one field
        // at a time. The sliders for motion blur and volume hold values from 0 to 1 and use a
        // factor of 100 with a percent format, so a stored 0.5 is shown as 50%.
        return SettingsUi.Page([
            SettingsUi.Group(null, [SettingsUi.Row(null, null, null, looks)], [Strings.Settings_NewProjectsIntro]),
            SettingsUi.Group(Strings.Zoom_Header, [
                SettingsUi.Row(Strings.Zoom_OnClicks, null, SettingsUi.Switch(Style().AutoZoom, v => Change(s => s.AutoZoom = v))),
                SettingsUi.Row(Strings.Zoom_Depth, null, SettingsParts.Slider(Style().ZoomDepth, 1.2, 3.0, "%.1fx", 1,
                    v => Change(s => s.ZoomDepth = v))),
                SettingsUi.Row(Strings.Zoom_Effect, null, SettingsParts.Choice(Enum.GetValues<ZoomEffect>(),
                    e => Localization.Title(e), Style().ZoomEffect, v => Change(s => s.ZoomEffect = v), width: 160)),
                SettingsUi.Row(Strings.Zoom_MotionBlur, null, SettingsParts.Slider(Style().MotionBlur, 0, 1, "%.0f%%", 100,
                    v => Change(s => s.MotionBlur = v))),
            ]),
            SettingsUi.Group(Strings.Sound_ClicksHeader, [
                SettingsUi.Row(Strings.Sound_Clicks, null, SettingsUi.Switch(Style().ClickSounds, v => Change(s => s.ClickSounds = v))),
                SettingsUi.Row(Strings.Sound_Typing, null, SettingsUi.Switch(Style().TypingSounds, v => Change(s => s.TypingSounds = v))),
                SettingsUi.Row(Strings.Sound_Volume, null, SettingsParts.Slider(Style().SoundVolume, 0, 1, "%.0f%%", 100,
                    v => Change(s => s.SoundVolume = v))),
            ]),
            resetStyle,
        ]);
    });

    // --- Sounds ----------------------------------------------------------------------
    /// <summary>Studio's built-in click and typing sounds plus each group's own file.
    /// Choosing a sound plays it, so the choice is heard as it is made.</summary>
    private static Control SoundsPage(Func<Window> owner) => SettingsParts.Rebuildable(rebuild => {
        // The Sounds page rebuilds only after an own-sound file is chosen or removed. Picking a
        // built-in sound updates its summary row in place instead.
        var p = Preferences.Shared;
        // The summary rows are built first, so the choices below can update their sub text
        // directly.
        var clickSummary = SettingsUi.Row(null, Localization.Summary(p.ClickSoundChoice),
            SettingsUi.Button(Strings.Settings_Listen, () => SoundPreview.Click(BuiltInSounds.Folder(p.ClickSoundChoice))));
        var typingSummary = SettingsUi.Row(null, Localization.Summary(p.TypingSoundChoice),
            SettingsUi.Button(Strings.Settings_Listen, () => SoundPreview.Typing(BuiltInSounds.Folder(p.TypingSoundChoice))));
        // Picking a sound stores its key, resets the sound library, plays the new sound and
        // updates the summary text. It does not rebuild the page.
        var clicks = SettingsParts.Choice(Enum.GetValues<ClickSound>(), c => Localization.Title(c), p.ClickSoundChoice,
            c => { p.ClickSound = BuiltInSounds.Key(c); SoundLibrary.Reset(); SoundPreview.Click(BuiltInSounds.Folder(c)); clickSummary.Sub.Text = Localization.Summary(c); }, width: 160);
        var typing = SettingsParts.Choice(Enum.GetValues<TypingSound>(), t => Localization.Title(t), p.TypingSoundChoice,
            t => { p.TypingSound = BuiltInSounds.Key(t); SoundLibrary.Reset(); SoundPreview.Typing(BuiltInSounds.Folder(t)); typingSummary.Sub.Text = Localization.Summary(t); }, width: 160);
        return SettingsUi.Page([
            SettingsUi.Group(Strings.Settings_Click, [
                SettingsUi.Row(Strings.Inspector_Sound, null, clicks),
                clickSummary,
            ]),
            SettingsUi.Group(Strings.Settings_Typing, [
                SettingsUi.Row(Strings.Inspector_Sound, null, typing),
                typingSummary,
            ], [Strings.Settings_SoundsFooter]),
            SettingsUi.Group(Strings.Settings_OwnClick, [OwnSoundRow(SoundGroup.Click)]),
            SettingsUi.Group(Strings.Settings_OwnTyping, [OwnSoundRow(SoundGroup.Typing)],
                [Strings.Settings_OwnSoundsFooter]),
        ]);
        // One group's own-file row: Choose, and Use built-in once a file is held.
        Control OwnSoundRow(SoundGroup group) {
            // The name of the file this group uses. Null means the group uses its built-in sound.
            var custom = SoundLibrary.CustomName(group);
            var choose = SettingsUi.Button(Strings.Settings_ChooseSound, async () => {
                // With no owner window there is nothing to parent the picker on, so the click does
                // nothing.
                if (owner() is not { } window) return;
                var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
                    Title = group == SoundGroup.Click ? Strings.Settings_ChooseClickPrompt : Strings.Settings_ChooseKeyPrompt,
                    FileTypeFilter = [new FilePickerFileType(Strings.Files_Audio) {
                        Patterns = new[] { "*.wav", "*.mp3", "*.m4a", "*.ogg", "*.flac", "*.aiff", "*.caf" },
                    }],
                });
                // A cancelled picker, or a file with no local path, returns without importing
                // anything and without a rebuild.
                if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
                try {
                    await SoundLibrary.ImportAsync(path, group);
                    // Plays the newly imported sound straight away, so the choice is heard.
                    if (group == SoundGroup.Click) SoundPreview.Click(null); else SoundPreview.Typing(null);
                } catch (Exception e) when (e is not OutOfMemoryException) {
                    await MessageDialog.ShowAsync(window, string.Format(Strings.Settings_NotASound, Path.GetFileName(path)), "Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Rebuilt after both a successful and a failed import, so the row shows whichever
                // file the library now holds.
                rebuild();
            });
            // The Use built-in button exists only while a file is held. SettingsUi.Buttons
            // receives a null for it otherwise.
            var remove = custom is null ? null : SettingsUi.Button(Strings.Settings_UseBuiltIn, () => {
                SoundLibrary.RemoveCustom(group, true);
                rebuild();
            });
            // The sub text names the file in use, or says no file is held.
            return SettingsUi.Row(null,
                custom is null ? Strings.Settings_OwnSoundNone : string.Format(Strings.Settings_OwnSoundUsing, custom),
                SettingsUi.Buttons(remove, choose));
        }
    });

    // --- Captions ------------------------------------------------------------------------
    /// <summary>The model behind captioning, downloaded once on request. Each model is its own
    /// file, so switching is choosing a row here - one already held shows without a second download.</summary>
    private static Control CaptionsPage(Func<Window> owner) => SettingsParts.Rebuildable(rebuild => {
        // The Captions page is rebuilt after every download, removal or model change. The choice
        // of button is then made again from whether the chosen model's file exists.
        var p = Preferences.Shared;
        var model = Transcriber.Chosen;
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        // When the model is already held, the button removes its file. Otherwise it downloads the
        // model.
        var action = Transcriber.HasModel(model)
            ? SettingsUi.Button(Strings.Settings_RemoveModel, () => {
                // An IOException while deleting is ignored. The rebuild that follows shows whether
                // the file is really gone.
                try { File.Delete(Transcriber.ModelPath(model)); } catch (IOException) { }
                rebuild();
            })
            : SettingsUi.Button(string.Format(Strings.Settings_Download, model.Name), null, SettingsButtonKind.Primary);
        // The download handler is attached only when the model is missing, matching the button's
        // label.
        if (!Transcriber.HasModel(model)) action.Click += async (_, _) => {
            // The button is disabled and the progress bar shown for the length of the download, so
            // a second click cannot start another one.
            action.IsEnabled = false;
            progress.IsVisible = true;
            try {
                // Progress is posted to the UI thread before it touches the bar, so the callback
                // can run on any thread. The bar's range is 0 to 1.
                await Transcriber.DownloadAsync(model, v => Dispatcher.UIThread.Post(() => progress.Value = v), CancellationToken.None);
            } catch (Exception e) when (e is not OutOfMemoryException) {
                // A failed download shows its message in a warning. The rebuild below runs either
                // way and puts back the Download button.
                await MessageDialog.ShowAsync(owner(), e.Message, "Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            rebuild();
        };
        // Opened rather than just naming the folder - a path on its own is something to copy,
        // and this is something someone wants to look at.
        var folder = SettingsUi.Button(Strings.Settings_ShowModels, () => {
            // The folder is created first, so the button works before any model has been
            // downloaded.
            Directory.CreateDirectory(AppInfo.ModelsFolder);
            FileManager.OpenFolder(AppInfo.ModelsFolder);
        });
        // The note beside the model choice shows which captioning program was found, or that none
        // is installed.
        var program = Transcriber.Program;
        var note = program is null ? Strings.Captions_NotInstalled : string.Format(Strings.Settings_WhisperFound, program);
        // Each model in the list is labelled with its name and size, with a check mark when its
        // file is already held. Choosing one stores its name and rebuilds, so the button then
        // matches the new model.
        return SettingsUi.Page([
            SettingsUi.Note(Strings.Settings_CaptionsIntro, SettingsTone.Muted),
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.Settings_CaptionModel, note, SettingsParts.Choice(Transcriber.Models,
                    m => string.Format(Strings.Settings_ModelName, m.Name, m.Megabytes) + (Transcriber.HasModel(m) ? " ✓" : ""), model,
                    m => { p.CaptionModel = m.Name; rebuild(); }, width: 160)),
                SettingsUi.Row(null, null, SettingsUi.Buttons(folder, action), progress),
            ], [Strings.Settings_CaptionsFooter]),
        ]);
    });

    // --- Storage -----------------------------------------------------------------------
    /// <summary>Where Studio keeps projects and exports, with the staging and settings folders
    /// named in the footer.</summary>
    private static Control StoragePage(Func<Window> owner) => SettingsParts.Rebuildable(rebuild => {
        // The Storage page shows one row for projects and one for exports. A changed projects
        // folder also reloads the home window so it lists the new location.
        var p = Preferences.Shared;
        // An empty stored folder means the standard location, so the Use standard button is left
        // out for that row.
        return SettingsUi.Page([
            SettingsUi.Group(null, [
                PathRow(Strings.Settings_ProjectsFolder, p.ProjectsPath, string.IsNullOrEmpty(p.ProjectsFolder),
                    async () => { if (await Pick(Strings.Settings_ProjectsFolder, p.ProjectsPath) is { } path) { p.ProjectsFolder = path; rebuild(); Home.HomeWindow.Reload(); } },
                    () => { p.ProjectsFolder = null; rebuild(); Home.HomeWindow.Reload(); }),
                PathRow(Strings.Settings_ExportFolder, p.ExportPath, string.IsNullOrEmpty(p.ExportFolder),
                    async () => { if (await Pick(Strings.Settings_ExportFolder, p.ExportPath) is { } path) { p.ExportFolder = path; rebuild(); } },
                    () => { p.ExportFolder = null; rebuild(); }),
            ], [string.Format(Strings.Settings_StorageNote, AppInfo.DisplayPath(AppInfo.StagingFolder), AppInfo.DisplayPath(AppInfo.SettingsFolder))]),
        ]);
        // Returns the chosen folder's local path. It returns null when there is no owner window,
        // when the picker is cancelled or when the folder has no local path. A null result leaves
        // the stored folder unchanged.
        async Task<string> Pick(string title, string start) {
            if (owner() is not { } window) return null;
            // The picker opens at the folder in use now, when the storage provider can resolve
            // that path.
            var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
                Title = title, AllowMultiple = false,
                SuggestedStartLocation = await window.StorageProvider.TryGetFolderFromPathAsync(start),
            });
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }
    });

    /// <summary>One folder row: the path, with Use standard, Show folder and Change actions.</summary>
    internal static Control PathRow(string title, string path, bool standard, Action choose, Action reset) =>
        SettingsUi.Row(title, null, SettingsUi.Buttons(
            standard ? null : SettingsUi.Button(Strings.Settings_UseStandard, reset),
            SettingsUi.Button(Strings.Home_ShowFolder, () => {
                // The folder is created before it is opened, since the standard location may not
                // exist yet. CreateDirectory does nothing if it is already there.
                Directory.CreateDirectory(path);
                FileManager.OpenFolder(path);
            }),
            SettingsUi.Button(Strings.Home_ChangeFolder, choose)), SettingsUi.PathBox(AppInfo.DisplayPath(path)));

    private static Control AboutPage(SettingsContext context) {
        var page = SettingsAbout.Page(context);
        // If the kit's page is not a panel, it is returned as it is, without the extra lines.
        if (page is not Panel panel) return page;
        var copy = new StackPanel { Spacing = 2 };
        // Empty lines are skipped, so a blank notice leaves no empty note.
        foreach (var line in new[] { AppInfo.Copyright, Strings.About_Free, Strings.About_MadeIn })
            if (line.Length > 0) copy.Children.Add(SettingsUi.Note(line, SettingsTone.Muted));
        panel.Children.Add(copy);
        return panel;
    }
}
