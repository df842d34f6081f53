/*
 * The editor window's side panel: a row of pages (look, edit, text, sound) over the page shown,
 * which is remembered in the preferences. Each page is built from the form kit and shows what the
 * window's and the model's commands set: looks and the wallpaper and logo; hidden areas, the
 * pauses panel, frame keyframes, the zooms' reset, the camera moment picked on the timeline and the
 * export's destination, versions and folder, with its progress while it runs and the files it made;
 * captions and why they could not be made, the text picked on the timeline and chapters; music. A
 * page is built again when what it lists changes, and only refreshed otherwise.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Resources;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>The side panel of the editor window, one page at a time.</summary>
public sealed class Inspector : DockPanel
{
    private static readonly string[] Pages = ["look", "edit", "text", "sound"];

    private readonly EditorModel _model;
    private readonly EditorWindow _window;
    private readonly Form _pages = new();
    private readonly Form _form = new();
    private readonly ScrollViewer _body = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly PausesPanel _pauses;
    private string _page = "look";
    private string? _signature;

    public Inspector(EditorModel model, EditorWindow window)
    {
        _model = model;
        _window = window;
        _pauses = new PausesPanel(model);
        Width = 330;
        var strip = _pages.Segmented(Pages, Title, () => _page, ShowPage);
        strip.Margin = new(12, 12, 12, 0);
        SetDock(strip, Dock.Top);
        Children.Add(strip);
        Children.Add(_body);
        model.Changed += Update;
        LookLibrary.Changed += Rebuild;
        DetachedFromVisualTree += (_, _) => { model.Changed -= Update; LookLibrary.Changed -= Rebuild; };
        // The window moves its export bar as the export runs; that is when the page shows it.
        window.ExportBar.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty) Update(); };
        ShowPage(Preferences.Shared.InspectorPage);
    }

    private static string Title(string page) => page switch
    {
        "edit" => Strings.Inspector_Edit,
        "text" => Strings.Inspector_Text,
        "sound" => Strings.Inspector_Sound,
        _ => Strings.Inspector_Look,
    };

    /// <summary>Shows the page with this id, built anew, and remembers it; an unknown id shows the look.</summary>
    public void ShowPage(string page)
    {
        _page = Array.IndexOf(Pages, page) >= 0 ? page : "look";
        Preferences.Shared.InspectorPage = _page;
        _pages.Refresh();
        Rebuild();
    }

    private void Update()
    {
        if (Signature() != _signature) Rebuild();
        else _form.Refresh();
    }

    /// <summary>What decides which controls the current page holds.</summary>
    private string Signature()
    {
        var style = _model.Style;
        return _page switch
        {
            "look" => string.Join("|", style.Wallpaper, style.Logo?.File),
            "edit" => string.Join("|", style.Destination, _model.IsFramed, Moment()?.Id, _window.IsExporting, string.Join(",", _window.ExportedPaths),
                string.Join(",", style.Blurs.Select(b => b.Id + ":" + b.Start + ":" + b.End + ":" + HiddenAreaText.Signature(_model, b)))),
            "text" => string.Join("|", style.Captions.Count, _model.CaptionProgress is null, _model.CaptionError, SelectedText()?.Id, style.Texts.Count,
                string.Join(",", style.Chapters.Select(c => c.Id)), string.Join(",", _model.OutputChapters.Select(c => c.Time)),
                SelectedText()?.Style, style.Intro.IsOn, style.Outro.IsOn, style.CaptionStyle),
            _ => string.Join("|", style.Music?.File),
        };
    }

    private void Rebuild()
    {
        _signature = Signature();
        _form.Clear();
        IEnumerable<Control> sections = _page switch
        {
            "edit" => EditPage(),
            "text" => TextPage(),
            "sound" => SoundPage(),
            _ => LookPage(),
        };
        var page = new StackPanel { Spacing = 16, Margin = new(12) };
        foreach (var section in sections) page.Children.Add(section);
        _body.Content = page;
        _form.Refresh();
    }

    private TextOverlay? SelectedText() => _model.Style.Texts.FirstOrDefault(t => t.Id == _model.SelectedTextId);

    private CameraMoment? Moment() => _model.Style.CameraMoments.FirstOrDefault(m => m.Id == _model.FocusedMomentId);

    // The window's export bar and percentage go into each new page, so they leave the last one first.
    private static T Detached<T>(T control) where T : Control
    {
        (control.Parent as Panel)?.Children.Remove(control);
        return control;
    }

    private static string FileName(string? path) => System.IO.Path.GetFileName(path ?? "");

    private IEnumerable<Control> LookPage()
    {
        var looks = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        foreach (var look in LookLibrary.All)
        {
            var pick = new Button { Padding = new(2), Content = new StackPanel { Spacing = 2, Children =
            {
                new LookSwatch(look.Style),
                new TextBlock { Text = look.Name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
            } } };
            pick.Click += (_, _) => _model.Apply(look);
            looks.Children.Add(pick);
        }
        yield return Form.Section(Strings.Look_Header, [looks, Form.Button(Strings.Look_Save, _window.SaveLook)]);

        var style = _model.Style;
        yield return Form.Section(Strings.Background_Wallpaper,
        [
            style.Wallpaper is { } wallpaper ? Form.Label(FileName(wallpaper)) : null,
            Form.Button(Strings.Background_ChooseWallpaper, _window.ChooseWallpaper),
            style.Wallpaper is null ? null : Form.Button(Strings.Background_RemoveWallpaper, _model.RemoveWallpaper),
        ]);
        yield return Form.Section(Strings.Brand_Header,
        [
            style.Logo is { } logo ? Form.Label(FileName(logo.File)) : null,
            Form.Button(style.Logo is null ? Strings.Brand_AddLogo : Strings.Brand_ChooseLogo, _window.ChooseLogo),
            style.Logo is null ? null : Form.Button(Strings.Brand_RemoveLogo, _model.RemoveLogo),
        ]);
    }

    private IEnumerable<Control> EditPage()
    {
        var rows = new List<Control?>();
        foreach (var region in _model.Style.Blurs)
        {
            var times = string.Format(Strings.Hide_FromTo, Localization.TimeText(region.Start), Localization.TimeText(region.End));
            var open = Form.Link(Localization.Title(region.Kind) + " · " + times, () => _window.EditBlur(region, false));
            rows.Add(HiddenAreaText.Status(_model, region) is { } mark ? Form.Row(open, mark) : open);
        }
        rows.Add(Form.Button(Strings.Hide_Add, () => _window.EditBlur(_model.NewBlur(), true), "\uF10A"));
        yield return Form.Section(Strings.Hide_Header, rows);

        yield return Form.Section(Strings.Pauses_Title, [_pauses.MakeButton()]);

        if (_model.IsFramed) yield return new FrameKeySection(_model);

        yield return Form.Section(Strings.Zoom_Header, [Form.Button(Strings.Zoom_ResetToAutomatic, _model.ResetZooms, help: Strings.Zoom_ResetHelp)]);

        if (Moment() is { } moment)
            yield return Form.Section(Strings.Moments_Header,
            [
                _form.Picker(null, Enum.GetValues<CameraLayout>(), l => l.Title(), () => Moment()?.Layout ?? moment.Layout,
                    layout => _model.UpdateCameraMoment((Moment() ?? moment) with { Layout = layout })),
                Form.Button(Strings.Common_Remove, () => _model.RemoveCameraMoment(moment.Id)),
            ]);

        var folder = Form.Caption("");
        _form.OnRefresh(() => folder.Text = Preferences.Shared.ExportPath);
        yield return Form.Section(Strings.Export_Export,
        [
            _form.Picker(Strings.Export_For, Enum.GetValues<ExportDestination>(), d => d.Title(),
                () => _model.Style.Destination, _model.ChooseDestination),
            new VersionPicker(_model, () => _window.IsExporting),
            Form.Row(Strings.Export_SavesTo, folder),
            Form.Button(Strings.Export_ChangeFolder, _window.ChooseExportFolder),
            Form.Button(Strings.Export_Gif, _window.ExportGif),
            _window.IsExporting ? Form.Row(Detached(_window.ExportBar), Detached(_window.ExportPercent)) : null,
            _window.IsExporting ? Form.Button(Strings.Dialog_Cancel, _window.CancelExport) : null,
            .. _window.IsExporting ? [] : _window.ExportedPaths.Select(file =>
                Form.Row(Form.Label(FileName(file)), Form.Button(Strings.Export_ShowInFolder, () => FileManager.ShowItem(file)))),
        ]);
    }

    private IEnumerable<Control> TextPage()
    {
        var hasCaptions = _model.Style.Captions.Count > 0;
        var create = Form.Button(hasCaptions ? Strings.Captions_CreateAgain : Strings.Captions_Create, _model.CreateCaptions);
        _form.OnRefresh(() => create.IsEnabled = _model.CaptionProgress is null);
        yield return Form.Section(Strings.Captions_Header,
        [
            Form.Caption(Strings.Captions_Intro),
            create,
            hasCaptions ? _form.Toggle(Strings.Captions_Show, () => _model.Style.ShowCaptions, on => _model.Change(s => s.ShowCaptions = on, true)) : null,
            // The word color marks the spoken word, which only these caption styles do.
            hasCaptions && _model.Style.CaptionStyle is CaptionStyle.Highlight or CaptionStyle.Bold ? Form.Row(Strings.Captions_WordColor,
                _form.ColorWell(() => _model.Style.CaptionHighlight, color => _model.Change(s => s.CaptionHighlight = color))) : null,
            hasCaptions ? Form.Button(Strings.Captions_Edit, _window.EditCaptions) : null,
            hasCaptions ? Form.Button(Strings.Export_Captions, _window.ExportCaptions) : null,
            _model.CaptionError is { } error ? Form.Warning(error) : null,
        ]);

        var add = Form.Button(Strings.Text_Add, _model.AddText, "\uF10A");
        if (SelectedText() is not { } text) yield return Form.Section(Strings.Text_Header, [add]);
        else
            yield return Form.Section(Strings.Text_Header,
            [
                _form.Picker(Strings.Text_Style, Enum.GetValues<TextStyle>(), t => t.Title(), () => SelectedText()?.Style ?? text.Style,
                    style => _model.UpdateText((SelectedText() ?? text) with { Style = style })),
                _form.Field(() => SelectedText()?.Text ?? "", value => _model.UpdateText((SelectedText() ?? text) with { Text = value }),
                    multiline: true),
                text.Style == TextStyle.LowerThird ? Form.Caption(Strings.Text_LowerThirdNote) : null,
                _form.Picker(Strings.Text_Animation, Enum.GetValues<TextAnimation>(), a => a.Title(), () => SelectedText()?.Animation ?? text.Animation,
                    animation => _model.UpdateText((SelectedText() ?? text) with { Animation = animation })),
                // A panel style's color is the panel's; the letters take black or white over it.
                text.Style.HasPanel() ? Form.Row(Strings.Text_Background, _form.ColorWell(() => (SelectedText() ?? text).Color,
                    color => _model.UpdateText((SelectedText() ?? text) with { Color = color }), true)) : null,
                Form.Row(Strings.Text_Shows, _form.PositionGrid(() => ((SelectedText() ?? text).Horizontal, (SelectedText() ?? text).Vertical),
                    (h, v) => _model.UpdateText((SelectedText() ?? text) with { Horizontal = h, Vertical = v }))),
                Form.Row(Form.Button(Strings.Text_Delete, () => _model.RemoveText(text.Id)), add),
            ]);

        var chapters = _model.OutputChapters;
        var rows = new List<Control?>();
        if (chapters.Count == 0) rows.Add(Form.Caption(Strings.Chapter_Empty));
        foreach (var chapter in chapters)
            rows.Add(Form.Row(Localization.TimeText(chapter.Time), Form.Row(
                _form.Field(() => _model.OutputChapters.FirstOrDefault(c => c.Id == chapter.Id)?.Title ?? chapter.Title,
                    title => _model.RenameChapter(chapter.Id, title)),
                Form.Button(Strings.Common_Remove, () => _model.RemoveChapter(chapter.Id)))));
        if (chapters.Count > 0) rows.Add(Form.Button(Strings.Chapter_CopyForYouTube, _window.CopyChapters));
        if (_model.Style.Texts.Count > 0) rows.Add(Form.Button(Strings.Chapter_FromTexts, _model.MakeChaptersFromTexts));
        yield return Form.Section(Strings.Chapter_Header, rows);

        yield return Form.Section(Strings.Card_Header,
        [
            .. CardRows(Strings.Card_Intro, Strings.Card_IntroLine, CardRole.Intro, s => s.Intro),
            .. CardRows(Strings.Card_Outro, Strings.Card_OutroLine, CardRole.Outro, s => s.Outro),
        ], Strings.Card_Footer);
    }

    /// <summary>One card's rows: on or off, and while on, its title, the line under it, its length and its button.</summary>
    private IEnumerable<Control> CardRows(string title, string line, CardRole role, Func<ProjectStyle, TitleCard> card)
    {
        yield return _form.Toggle(title, () => card(_model.Style).IsOn, on => _model.Change(s => card(s).IsOn = on, true));
        if (!card(_model.Style).IsOn) yield break;
        yield return _form.Field(() => card(_model.Style).Title, value => _model.Change(s => card(s).Title = value),
            TitleCard.Placeholder(role, _model.File.Name));
        yield return _form.Field(() => card(_model.Style).Subtitle, value => _model.Change(s => card(s).Subtitle = value), line);
        yield return Form.Row(Strings.Card_Length, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
        {
            _form.Picker(null, TitleCard.Lengths, length => Form.Format("0", length), () => card(_model.Style).Length,
                length => _model.Change(s => card(s).Length = length, true)),
            Form.Label(Strings.Card_Seconds),
        } });
        yield return Form.Row(_form.Field(() => card(_model.Style).Action, value => _model.Change(s => card(s).Action = value), Strings.Card_ButtonPlaceholder),
            _form.ColorWell(() => card(_model.Style).ActionColor, color => _model.Change(s => card(s).ActionColor = color)));
        yield return Form.MenuButton(Strings.Card_Suggestions,
            new[] { Strings.Card_Subscribe, Strings.Card_LearnMore, Strings.Card_Download, Strings.Card_WatchNext }
                .Select(action => (action, (Action?)(() => _model.Change(s => card(s).Action = action, true)), true)),
            Strings.Card_SuggestionsHelp);
    }

    private IEnumerable<Control> SoundPage()
    {
        yield return Form.Section(Strings.Sound_Voice,
        [
            _form.Slider(Strings.Sound_Microphone, () => _model.Style.MicrophoneVolume, v => _model.Change(s => s.MicrophoneVolume = v), 0, 1, "%.0f%%", 100),
            _form.Slider(Strings.Sound_ComputerAudio, () => _model.Style.SystemVolume, v => _model.Change(s => s.SystemVolume = v), 0, 1, "%.0f%%", 100),
            _form.Toggle(Strings.Sound_EnhanceVoice, () => _model.Style.EnhanceVoice, on => _model.Change(s => s.EnhanceVoice = on, true),
                Strings.Sound_EnhanceVoiceHelp),
            _form.Toggle(Strings.Sound_ReduceNoise, () => _model.Style.ReduceNoise, on => _model.Change(s => s.ReduceNoise = on, true),
                Strings.Sound_ReduceNoiseHelp),
        ]);

        var music = _model.Style.Music;
        yield return Form.Section(Strings.Sound_Music,
        [
            music is null ? null : Form.Label(FileName(music.File)),
            Form.Button(music is null ? Strings.Sound_ChooseMusic : Strings.Common_Replace, _window.ChooseMusic),
            music is null ? null : _form.Toggle(Strings.Sound_Duck, () => _model.Style.Music?.Ducks ?? false,
                on => _model.Change(s => { if (s.Music is { } m) m.Ducks = on; }, true)),
            music is null ? null : Form.Button(Strings.Sound_RemoveMusic, _model.RemoveMusic),
        ], Strings.Sound_MusicFooter);

        // Typing sounds come from the keys the recording logged.
        yield return Form.Section(Strings.Sound_ClicksHeader,
        [
            _form.Toggle(Strings.Sound_Clicks, () => _model.Style.ClickSounds, on => _model.Change(s => s.ClickSounds = on, true)),
            _model.Log.Keys.Count > 0
                ? _form.Toggle(Strings.Sound_Typing, () => _model.Style.TypingSounds, on => _model.Change(s => s.TypingSounds = on, true))
                : Form.Caption(Strings.Sound_NoTyping),
            _form.Slider(Strings.Sound_Volume, () => _model.Style.SoundVolume, v => _model.Change(s => s.SoundVolume = v), 0, 1, "%.0f%%", 100),
        ]);
    }
}
