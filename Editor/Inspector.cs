/*
 * The editor window's side panel: a row of pages (look, edit, text, sound) over the page shown,
 * which is remembered in the preferences. Each page is built from the form kit and shows what the
 * style holds and the window's and the model's commands set: looks, the background, the brand,
 * the camera bubble, the pointer and shortcuts; hidden areas, cuts and pauses, frame keyframes,
 * zooms and the zoom picked on the timeline with its area, callouts, camera moments and the
 * export's destination, size, versions and folder, with its progress while it runs and the files
 * it made; captions and why they could not be made, texts, chapters and the intro and outro cards;
 * voice, music and click sounds. A page is built again when what it lists changes, and only
 * refreshed otherwise.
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
        _body.Offset = default;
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
                string.Join(",", style.Blurs.Select(b => b.Id + ":" + b.Start + ":" + b.End + ":" + HiddenAreaText.Signature(_model, b))),
                _model.SelectedZoom?.Id, _model.HasCamera, style.CameraMoments.Count == 0, string.Join(",", style.Callouts.Select(c => c.Id + ":" + c.Kind + ":" + c.Start))),
            "text" => string.Join("|", style.Captions.Count, _model.CaptionProgress is null, _model.CaptionError, SelectedText()?.Id, style.Texts.Count,
                string.Join(",", style.Chapters.Select(c => c.Id)), string.Join(",", _model.OutputChapters.Select(c => c.Time)),
                SelectedText()?.Style, style.Intro.IsOn, style.Outro.IsOn, style.CaptionStyle),
            _ => string.Join("|", style.Music?.File),
        };
    }

    /// <summary>Builds the page shown anew, at the place it was scrolled to.</summary>
    private void Rebuild()
    {
        var offset = _body.Offset;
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
        _body.UpdateLayout();
        _body.Offset = offset;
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
        yield return Form.Section(Strings.Look_Header,
        [
            looks,
            Form.Button(Strings.Look_Save, _window.SaveLook),
            Form.Link(Strings.Look_GiveHelp, TorveTra.Settings.HelpWindow.ShowSingle),
        ], Strings.Look_Footer);

        var style = _model.Style;
        yield return Form.Section(Strings.Background_Header,
        [
            GradientTiles(),
            _form.Toggle(Strings.Background_SolidColor, () => _model.Style.BackgroundKind == BackgroundKind.Color,
                on => _model.Change(s => s.BackgroundKind = on ? BackgroundKind.Color : BackgroundKind.Gradient, true)),
            ShownWhile(Form.Row(Strings.Background_Color,
                _form.ColorWell(() => _model.Style.Color, color => _model.Change(s => s.Color = color))),
                () => _model.Style.BackgroundKind == BackgroundKind.Color),
            style.Wallpaper is { } wallpaper ? _form.Toggle(Strings.Background_Wallpaper + " · " + FileName(wallpaper),
                () => _model.Style.BackgroundKind == BackgroundKind.Wallpaper,
                on => _model.Change(s => s.BackgroundKind = on ? BackgroundKind.Wallpaper : BackgroundKind.Gradient, true)) : null,
            Form.Button(Strings.Background_OwnPicture, _window.ChooseWallpaper),
            style.Wallpaper is null ? null : Form.Button(Strings.Background_RemoveWallpaper, _model.RemoveWallpaper),
            ShownWhile(_form.Slider(Strings.Background_Blur, () => _model.Style.WallpaperBlur,
                v => _model.Change(s => s.WallpaperBlur = v), 0, 1, "%.0f%%", 100), () => _model.Style.BackgroundKind == BackgroundKind.Wallpaper),
            _form.Slider(Strings.Background_Padding, () => _model.Style.Padding, v => _model.Change(s => s.Padding = v), 0, 0.2, "%.0f%%", 100),
            _form.Slider(Strings.Background_Corners, () => _model.Style.CornerRadius, v => _model.Change(s => s.CornerRadius = v), 0, 1, "%.0f%%", 100),
            _form.Slider(Strings.Background_Shadow, () => _model.Style.Shadow, v => _model.Change(s => s.Shadow = v), 0, 1, "%.0f%%", 100),
            _form.Toggle(Strings.Background_Move, () => _model.Style.AnimateBackground, on => _model.Change(s => s.AnimateBackground = on, true)),
        ]);
        yield return Form.Section(Strings.Brand_Header,
        [
            style.Logo is { } logo ? Form.Label(FileName(logo.File)) : null,
            Form.Button(style.Logo is null ? Strings.Brand_AddLogo : Strings.Brand_ChooseLogo, _window.ChooseLogo),
            style.Logo is null ? null : Form.Button(Strings.Brand_RemoveLogo, _model.RemoveLogo),
            style.Logo is null ? null : _form.Slider(Strings.Brand_Opacity, () => _model.Style.Logo?.Opacity ?? 1,
                v => _model.Change(s => { if (s.Logo is { } l) l.Opacity = v; }), 0, 1, "%.0f%%", 100),
            style.Logo is null ? null : _form.Toggle(Strings.Brand_OnCards, () => _model.Style.Logo?.OnCards ?? false,
                on => _model.Change(s => { if (s.Logo is { } l) l.OnCards = on; }, true)),
            _form.Picker<string?>(Strings.Brand_Font, [null, .. SkiaSharp.SKFontManager.Default.FontFamilies.Distinct().Order()],
                f => f ?? Strings.Brand_SystemFont, () => _model.Style.FontFamily, f => _model.Change(s => s.FontFamily = f, true)),
        ], Strings.Brand_Footer);

        if (_model.HasCamera)
            yield return Form.Section(Strings.Camera_Header,
            [
                _form.Toggle(Strings.Camera_Show, () => _model.Style.ShowCamera, on => _model.Change(s => s.ShowCamera = on, true)),
                _form.Slider(Strings.Camera_Size, () => _model.Style.CameraSize, v => _model.Change(s => s.CameraSize = v), 0.1, 0.5, "%.0f%%", 100),
                Form.Row(Strings.Camera_Position, _form.PositionGrid(() => (_model.Style.CameraHorizontal, _model.Style.CameraVertical),
                    (h, v) => _model.Change(s => { s.CameraHorizontal = h; s.CameraVertical = v; }, true))),
                _form.Toggle(Strings.Camera_Mirror, () => _model.Style.CameraMirror, on => _model.Change(s => s.CameraMirror = on, true)),
                _form.Toggle(Strings.Camera_AutoMove, () => _model.Style.CameraAutoMove, on => _model.Change(s => s.CameraAutoMove = on, true),
                    Strings.Camera_AutoMoveHelp),
            ]);

        // A recording whose pointer was not logged has nothing for the pointer rows to change.
        yield return Form.Section(Strings.Cursor_Header, _model.Log.Samples.Count == 0 ? [Form.Caption(Strings.Cursor_NoPointer)] :
        [
            _form.Toggle(Strings.Cursor_Show, () => _model.Style.ShowCursor, on => _model.Change(s => s.ShowCursor = on, true)),
            _form.Slider(Strings.Cursor_Size, () => _model.Style.CursorSize, v => _model.Change(s => s.CursorSize = v), 0.5, 3, "%.1fx"),
            _form.Slider(Strings.Cursor_Smoothing, () => _model.Style.CursorSmoothing, v => _model.Change(s => s.CursorSmoothing = v),
                0, 1, "%.0f%%", 100),
            _form.Toggle(Strings.Cursor_ClickEffect, () => _model.Style.ClickEffect, on => _model.Change(s => s.ClickEffect = on, true)),
            _form.Toggle(Strings.Cursor_Highlight, () => _model.Style.CursorHalo, on => _model.Change(s => s.CursorHalo = on, true),
                Strings.Cursor_HighlightHelp),
            _form.Toggle(Strings.Cursor_HideWhenStill, () => _model.Style.CursorHidesWhenStill,
                on => _model.Change(s => s.CursorHidesWhenStill = on, true), Strings.Cursor_HideWhenStillHelp),
            _form.Toggle(Strings.Cursor_Lean, () => _model.Style.CursorLeans, on => _model.Change(s => s.CursorLeans = on, true),
                Strings.Cursor_LeanHelp),
        ]);

        yield return Form.Section(Strings.Keyboard_Header,
        [
            _form.Toggle(Strings.Keyboard_Show, () => _model.Style.ShowShortcuts, on => _model.Change(s => s.ShowShortcuts = on, true)),
            _model.Log.Shortcuts.Count == 0 ? Form.Caption(Strings.Keyboard_NoShortcuts) : null,
        ]);
    }

    // A row shown only while the background kind it belongs to is chosen; the page is not rebuilt, so it keeps its place.
    private T ShownWhile<T>(T row, Func<bool> shown) where T : Control
    {
        _form.OnRefresh(() => row.IsVisible = shown());
        return row;
    }

    // The gradient presets as small tiles; the one in use is ringed.
    private Control GradientTiles()
    {
        var tiles = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        foreach (var gradient in BackgroundGradient.Presets)
        {
            var tile = new Border
            {
                Width = 30, Height = 20, CornerRadius = new(4), BorderThickness = new(2),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Background = new LinearGradientBrush
                {
                    StartPoint = new(0, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new(1, 1, Avalonia.RelativeUnit.Relative),
                    GradientStops = { new(Form.Avalonia(gradient.Start), 0), new(Form.Avalonia(gradient.End), 1) },
                },
            };
            ToolTip.SetTip(tile, gradient.Name);
            tile.PointerPressed += (_, _) => _model.Change(s => { s.BackgroundKind = BackgroundKind.Gradient; s.Gradient = gradient.Id; }, true);
            _form.OnRefresh(() => tile.BorderBrush = _model.Style.BackgroundKind == BackgroundKind.Gradient
                && _model.Style.Gradient == gradient.Id ? Palette.Accent : Brushes.Transparent);
            tiles.Children.Add(tile);
        }
        return tiles;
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

        var speedUp = Form.Button(Strings.Cuts_SpeedUpWaiting, _model.SpeedUpWaiting, help: Strings.Cuts_SpeedUpWaitingHelp);
        var tighten = Form.Button(Strings.Cuts_TightenPauses, _model.TightenPauses, help: Strings.Cuts_TightenPausesHelp);
        _form.OnRefresh(() => speedUp.IsEnabled = tighten.IsEnabled = !_model.IsListening);
        yield return Form.Section(Strings.Cuts_Header,
        [
            _form.Picker(Strings.Cuts_AtCuts, Enum.GetValues<CutTransition>(), t => t.Title(), () => _model.Style.Transition,
                transition => _model.Change(s => s.Transition = transition)),
            _form.Toggle(Strings.Cuts_ShowSpeed, () => _model.Style.ShowSpeed, show => _model.Change(s => s.ShowSpeed = show)),
            speedUp,
            tighten,
            _pauses.MakeButton(),
        ], Strings.Cuts_Footer);

        if (_model.IsFramed) yield return new FrameKeySection(_model);

        yield return Form.Section(Strings.Zoom_Header,
        [
            _form.Toggle(Strings.Zoom_OnClicks, () => _model.Style.AutoZoom, on => _model.Change(s => s.AutoZoom = on),
                enabled: () => !_model.ZoomsEdited),
            _form.Slider(Strings.Zoom_Depth, () => _model.Style.ZoomDepth, depth => _model.Change(s => s.ZoomDepth = depth), 1.2, 3.0, "%.1fx"),
            _form.Picker(Strings.Zoom_Effect, Enum.GetValues<ZoomEffect>(), e => e.Title(), () => _model.Style.ZoomEffect,
                effect => _model.Change(s => s.ZoomEffect = effect)),
            _form.Slider(Strings.Zoom_Strength, () => _model.Style.EffectStrength, strength => _model.Change(s => s.EffectStrength = strength),
                0, 1, "%.0f%%", 100),
            _form.Slider(Strings.Zoom_MotionBlur, () => _model.Style.MotionBlur, blur => _model.Change(s => s.MotionBlur = blur), 0, 1, "%.0f%%", 100),
            _form.SpeedSlider(Strings.Zoom_Speed, Strings.Zoom_Slow, Strings.Zoom_Fast, () => _model.Style.ZoomSpeed,
                speed => _model.Change(s => s.ZoomSpeed = speed)),
            Form.Button(Strings.Zoom_ResetToAutomatic, _model.ResetZooms, help: Strings.Zoom_ResetHelp),
        ], _model.SelectedZoom is null ? Strings.Zoom_Footer : null);

        if (_model.SelectedZoom is { } zoom)
            yield return Form.Section(Strings.Zoom_Selected,
            [
                _form.Picker(Strings.Zoom_Depth, [false, true], own => own ? Strings.Zoom_YourOwn : Strings.Zoom_Automatic,
                    () => _model.SelectedZoom?.Depth is not null, own => ChangeZoom(z => z with { Depth = own ? _model.Style.ZoomDepth : null })),
                _form.Slider("", () => _model.SelectedZoom?.Depth ?? _model.Style.ZoomDepth, depth => ChangeZoom(z => z with { Depth = depth }),
                    1.2, 3.0, "%.1fx", enabled: () => _model.SelectedZoom?.Depth is not null),
                _form.Segmented([false, true], fixedArea => fixedArea ? Strings.Zoom_AreaFixed : Strings.Zoom_AreaAutomatic,
                    () => _model.SelectedZoom?.Focus is not null, fixedArea => ChangeZoom(z => z with { Focus = fixedArea ? _model.ZoomFocus(z) : null })),
                new ZoomAreaPicker(_model, zoom.Id),
                Form.Button(Strings.Zoom_Delete, () => _model.DeleteZoom(zoom.Id), "\uF34D"),
            ]);

        var callouts = new List<Control?>();
        if (_model.Style.Callouts.Count == 0) callouts.Add(Form.Caption(Strings.Callout_Empty));
        foreach (var callout in _model.Style.Callouts)
        {
            callouts.Add(Form.Link(callout.Kind.Title() + " · " + Localization.TimeText(callout.Start),
                () => _window.EditCallout(FoundCallout(callout.Id) ?? callout, false)));
            if (callout.Kind != CalloutKind.Highlight)
                callouts.Add(_form.Picker(Strings.Animation_Entrance, Enum.GetValues<Entrance>(), e => e.Title(),
                    () => FoundCallout(callout.Id)?.Entrance ?? callout.Entrance,
                    entrance => _model.SaveCallout((FoundCallout(callout.Id) ?? callout) with { Entrance = entrance })));
        }
        callouts.Add(Form.MenuButton(Icons.Label("\uF10A", Strings.Callout_Add), Enum.GetValues<CalloutKind>().Select(kind => (kind.Title(),
            (Action?)(() => _window.EditCallout(Callout.New(kind, _model.CurrentTime, _model.Project.Duration, _model.NextCalloutNumber), true)), true)),
            Strings.Common_AddAtPlayhead));
        yield return Form.Section(Strings.Callout_Header, callouts);

        var moments = new List<Control?>();
        if (_model.Style.CameraMoments.Count == 0) moments.Add(Form.Caption(Strings.Moments_Empty));
        if (Moment() is { } moment)
        {
            moments.Add(_form.Picker(null, Enum.GetValues<CameraLayout>(), l => l.Title(), () => Moment()?.Layout ?? moment.Layout,
                layout => _model.UpdateCameraMoment((Moment() ?? moment) with { Layout = layout })));
            moments.Add(Form.Button(Strings.Common_Remove, () => _model.RemoveCameraMoment(moment.Id)));
        }
        if (_model.HasCamera)
            moments.Add(Form.MenuButton(Icons.Label("\uF10A", Strings.Moments_Add), Enum.GetValues<CameraLayout>().Select(layout => (layout.Title(),
                (Action?)(() => _model.AddCameraMoment(layout)), true)), Strings.Common_AddAtPlayhead));
        if (_model.HasCamera || Moment() is not null) yield return Form.Section(Strings.Moments_Header, moments);

        var folder = Form.Caption("");
        _form.OnRefresh(() => folder.Text = Preferences.Shared.ExportPath);
        var versions = new VersionPicker(_model, () => _window.IsExporting);
        _form.OnRefresh(versions.Update);
        yield return Form.Section(Strings.Export_Export,
        [
            _form.Picker(Strings.Export_For, Enum.GetValues<ExportDestination>(), d => d.Title(),
                () => _model.Style.Destination, _model.ChooseDestination),
            _form.Picker(Strings.Export_Size, Enum.GetValues<OutputPreset>(), p => p.Title(), () => _model.Style.ResolvedOutput,
                output => _model.Change(s => s.Output = output), () => _model.Style.Destination.Output() is null),
            _form.Picker(Strings.Export_Format, Enum.GetValues<VideoCodec>(), c => c.Title(), () => _model.Style.ResolvedCodec,
                codec => _model.Change(s => s.Codec = codec), () => _model.Style.Destination.Codec() is null),
            _form.Picker(Strings.Export_FrameRate, _model.ExportFrameRateChoices, TorveTra.Settings.SettingsParts.Fps, () => _model.ExportFrameRate,
                rate => _model.Change(s => s.FrameRate = rate), () => _model.Style.Destination.FrameRate() is null),
            versions,
            Form.Row(Strings.Export_SavesTo, folder),
            Form.Row(Form.Button(Strings.Export_ChangeFolder, _window.ChooseExportFolder),
                Form.Button(Strings.Export_ShowFolder, () => FileManager.OpenFolder(Preferences.Shared.ExportPath))),
            Form.Button(Strings.Export_To, _window.ExportToFolder, accent: true),
            Form.Button(Strings.Export_Gif, _window.ExportGif),
            _window.IsExporting && _window.ExportingVersions > 1 ? Form.Caption(Strings.Export_ExportingVersions) : null,
            _window.IsExporting ? Form.Row(Detached(_window.ExportBar), Detached(_window.ExportPercent)) : null,
            _window.IsExporting ? Form.Button(Strings.Dialog_Cancel, _window.CancelExport) : null,
            .. _window.IsExporting ? [] : _window.ExportedPaths.SelectMany(file => new Control[]
            {
                Form.Row(Form.Label(FileName(file)), Form.Row(Form.Button(Strings.Export_Open, () => FileManager.Open(file)),
                    Form.Button(Strings.Export_ShowInFolder, () => FileManager.ShowItem(file)))),
                Form.Row(Strings.Export_FileIs, Form.Caption(Localization.Bytes(new System.IO.FileInfo(file).Length))),
            }),
            Form.Link(Strings.Export_MoreHelp, TorveTra.Settings.HelpWindow.ShowSingle),
        ]);
    }

    private void ChangeZoom(Func<ZoomEdit, ZoomEdit> change)
    {
        if (_model.SelectedZoom is { } zoom) _model.UpdateZoom(change(zoom));
    }

    private Callout? FoundCallout(Guid id) => _model.Style.Callouts.FirstOrDefault(c => c.Id == id);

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
                    style => _model.UpdateText((SelectedText() ?? text).Restyled(style))),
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
            music is null ? null : Form.Label(music.Title),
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
