/*
 * Shows the long silences and filler words that an IPausesHost finds in the transcript, and sends
 * every user choice back to that host. Refresh runs on the host's Changed event and whenever the
 * panel is attached. It picks one of four states and builds a signature string from everything
 * visible, then calls Build only when that string differs from the last one. Build fills the body
 * for the state, and BuildItems and Row add list rows whose links and buttons call back into the
 * host. MakeButton creates a new flyout each time it is called but reuses this single panel as the
 * flyout's content.
 */
using System.Globalization;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>
/// Silence detection and filler words: the panel and the button that opens it.
/// Everything it shows and does goes through the host.
/// </summary>
public sealed class PausesPanel : Border
{
    public const double PanelWidth = 380;

    /// <summary>
    /// The only source of state; the panel keeps no copy of the threshold, language or transcript
    /// beyond what it displays.
    /// </summary>
    readonly IPausesHost _host;
    // The speech items found at the last refresh.
    public IReadOnlyList<SpeechItem> Items => _items;
    readonly StackPanel _body;
    readonly Slider _threshold;
    readonly TextBlock _thresholdValue;
    readonly ProgressBar _progress;
    readonly TextBlock _stage;
    /// <summary>
    /// Empty unless the state is "items", and reassigned on every Refresh that gets past the shown
    /// check, even when the body is not rebuilt.
    /// </summary>
    IReadOnlyList<SpeechItem> _items = [];
    /// <summary>
    /// The last rendered signature. A real signature always contains "|" separators, so clearing
    /// this makes the next Refresh rebuild.
    /// </summary>
    string _signature = "";
    /// <summary>
    /// True only between attach and detach to the visual tree.
    /// </summary>
    bool _shown;
    /// <summary>
    /// Set while Refresh writes the slider, so the ValueChanged handler does not write that value
    /// back to the host.
    /// </summary>
    bool _updating;
    Flyout? _flyout;

    public PausesPanel(IPausesHost host)
    {
        _host = host;
        Width = PanelWidth;

        // Values run from 0.3 to 3 seconds and snap to 0.1 steps.
        _threshold = new Slider
        {
            Minimum = 0.3,
            Maximum = 3,
            TickFrequency = 0.1,
            IsSnapToTickEnabled = true,
            Margin = new Avalonia.Thickness(0, -6, 0, -10)
        };
        _threshold.Value = host.PauseThreshold;
        _thresholdValue = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.SecondaryText,
            FontFeatures = FontFeatureCollection.Parse("tnum")
        };
        _thresholdValue.Text = Seconds(host.PauseThreshold);
        _threshold.ValueChanged += (_, e) =>
        {
            // Rounding to one decimal removes floating drift from tick snapping, e.g.
            // 0.30000000000000004 becomes 0.3. The 1e-9 tolerance means the host is written only
            // when the value really changes.
            var value = Math.Round(e.NewValue, 1);
            _thresholdValue.Text = Seconds(value);
            if (!_updating && Math.Abs(_host.PauseThreshold - value) > 1e-9) _host.PauseThreshold = value;
        };

        _body = new StackPanel { Spacing = 8 };
        _progress = new ProgressBar { Minimum = 0, Maximum = 1 };
        _stage = Form.Caption("");

        var header = new TextBlock
        {
            Text = Strings.Pauses_Title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        var threshold = new StackPanel();
        threshold.Children.Add(Form.Row(Form.Label(Strings.Pauses_LongerThan), _thresholdValue));
        threshold.Children.Add(_threshold);

        var footer = new StackPanel { Spacing = 4 };
        footer.Children.Add(Footnote(Strings.Pauses_FooterLanguage));
        footer.Children.Add(Footnote(Strings.Pauses_FooterCuts));

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(header);
        stack.Children.Add(threshold);
        stack.Children.Add(_body);
        stack.Children.Add(footer);
        Child = stack;

        // Refreshed whenever the host reports a change.
        host.Changed += Refresh;

        // Refreshed from scratch each time the panel is shown.
        AttachedToVisualTree += (_, _) =>
        {
            _shown = true;
            _signature = "";
            Refresh();
        };
        // While detached, Refresh returns at once, so changes made meanwhile are picked up in full
        // by the forced refresh on the next attach.
        DetachedFromVisualTree += (_, _) => _shown = false;
    }

    static TextBlock Footnote(string text) => new()
    {
        Text = text,
        FontSize = 11.5,
        Foreground = Palette.SecondaryText,
        TextWrapping = TextWrapping.Wrap
    };

    // A length in seconds, formatted with one decimal.
    public static string Seconds(double seconds) =>
        string.Format(Strings.Pauses_Seconds,
            seconds.ToString("0.0", CultureInfo.CurrentUICulture));

    /// <summary>
    /// The button that opens the panel, for the Inspector's edit page. It
    /// arrives in a different parent each time the Inspector is rebuilt, so the
    /// flyout is made anew with it - the panel itself is the content, shared.
    /// </summary>
    public Button MakeButton()
    {
        // Read before Hide, which would close the old flyout and lose whether it was open.
        var wasOpen = _flyout?.IsOpen == true;
        _flyout?.Hide();
        // An Avalonia control has a single parent, so the panel is taken out of the old flyout
        // before it becomes the new one's content.
        if (_flyout is not null) _flyout.Content = null;

        var button = new Button { Content = new TextBlock { Text = Strings.Pauses_Open, TextWrapping = TextWrapping.Wrap } };
        var flyout = new Flyout { Content = this };
        _flyout = flyout;
        button.Flyout = MenuPlacement.DropDown(flyout, button);
        // When the old flyout was open, the new one reopens as soon as the button is loaded into
        // its new parent.
        if (wasOpen) button.Loaded += OnLoaded;

        void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Unsubscribes first so the reopen happens at most once.
            button.Loaded -= OnLoaded;
            // Reopened only if this is still the current flyout.
            if (_flyout == flyout) MenuPlacement.ShowDropDown(flyout, button);
        }
        return button;
    }

    // The transcript language, chosen before creating captions.
    Control LanguagePicker()
    {
        var languages = Transcriber.Languages;
        var combo = new ComboBox
        {
            ItemsSource = languages.Select(SpeechLanguages.Name).ToList(),
            MinWidth = 140
        };
        combo.SelectedIndex = Math.Max(Array.IndexOf(languages, _host.CaptionLanguage),
            Array.IndexOf(languages, "en"));
        combo.SelectionChanged += (_, _) =>
        {
            // Index -1 (no selection) is ignored, and the host is written only when the language
            // actually changes.
            if (combo.SelectedIndex >= 0 && languages[combo.SelectedIndex] != _host.CaptionLanguage)
                _host.CaptionLanguage = languages[combo.SelectedIndex];
        };
        return Form.Row(Form.Label(Strings.Captions_Language), combo);
    }

    /// <summary>
    /// Whether the panel's flyout is open.
    /// </summary>
    public bool IsOpen => _flyout?.IsOpen ?? false;

    /// <summary>
    /// Updates from the host while the panel is shown, and rebuilds the body
    /// only when something visible changed.
    /// </summary>
    public void Refresh()
    {
        // A hidden panel ignores host updates entirely.
        if (!_shown) return;

        _updating = true;
        // The finally clears _updating even if setting the slider value throws, so later user
        // moves still reach the host.
        try
        {
            if (Math.Abs(_threshold.Value - _host.PauseThreshold) > 1e-9)
                _threshold.Value = _host.PauseThreshold;
        }
        finally
        {
            _updating = false;
        }
        _thresholdValue.Text = Seconds(_host.PauseThreshold);
        // A null progress (not transcribing) shows as 0.
        _progress.Value = _host.CaptionProgress ?? 0;
        // While the model downloads, the host's stage text is shown, or empty if it has none.
        // Otherwise the generic listening text appears.
        _stage.Text = _host.IsDownloadingModel ? _host.CaptionStage ?? "" : Strings.Pauses_Listening;

        // The body shows one state: listening, no transcript yet, recognition
        // unavailable, or the items found.
        var state = _host.CaptionProgress is not null ? "listening"
            : !_host.HasTranscript ? _host.Recognition == SpeechRecognition.Working ? "none" : "cannot"
            : "items";
        // The state is worked out first, so FindSpeech is called only when a transcript exists and
        // no transcription is running.
        _items = state == "items" ? Ordered(_host.FindSpeech()) : [];

        // Each item adds its kind, its times to three decimals, its word, and its video time to
        // one decimal. For example, a start of 12.3456 prints as 12.346, so a shift under half a
        // millisecond does not rebuild, but a changed mapping to video time does.
        var signature = string.Join("|", state, _host.Recognition, _host.CaptionError, _host.DownloadNote,
            _host.HasTranscript, _host.CaptionLanguage, string.Join(",", _items.Select(i =>
                FormattableString.Invariant($"{i.Kind}{i.Start:0.###}-{i.End:0.###}:{i.Word}@{_host.VideoTime(i.Start):0.#}"))));
        // Nothing visible changed, so the existing controls stay, and so does any scroll position
        // in the list.
        if (signature == _signature) return;
        _signature = signature;
        Build(state);
    }

    // Grouped by kind, each in the order it occurs.
    static List<SpeechItem> Ordered(IReadOnlyList<SpeechItem> items) =>
        items.OrderBy(i => i.Kind).ThenBy(i => i.Start).ToList();

    void Build(string state)
    {
        // Every build starts from an empty body and adds controls for exactly one state.
        _body.Children.Clear();
        switch (state)
        {
            case "cannot":
                _body.Children.Add(Form.Caption(Strings.Pauses_NoCaptions));
                // Falls back to an empty caption when Transcriber has no notice for this
                // recognition state.
                _body.Children.Add(Form.Caption(Transcriber.Notice(_host.Recognition) ?? ""));
                break;

            case "listening":
            {
                // Progress with Cancel beside it, and the current stage below.
                var cancel = Form.Button(Strings.Dialog_Cancel, _host.CancelCaptions);
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
                // _progress and _stage live across builds. _progress may still sit in the grid
                // from an earlier build, which Clear removed from the body but which still holds
                // it, so both controls are detached before being added again.
                if (_progress.Parent is Panel oldRow) oldRow.Children.Remove(_progress);
                if (_stage.Parent is Panel old) old.Children.Remove(_stage);
                row.Children.Add(_progress);
                Grid.SetColumn(cancel, 1);
                row.Children.Add(cancel);
                _progress.VerticalAlignment = VerticalAlignment.Center;
                _body.Children.Add(row);
                _body.Children.Add(_stage);
                break;
            }

            case "none":
                _body.Children.Add(Form.Caption(Strings.Pauses_NoCaptions));
                _body.Children.Add(LanguagePicker());
                // The download note appears only when the host supplies one.
                if (_host.DownloadNote is { } download) _body.Children.Add(Form.Caption(download));
                _body.Children.Add(Form.Button(Strings.Captions_Create, _host.CreateCaptions, "\uF2E3"));
                break;

            default:
            {
                BuildItems();
                break;
            }
        }
        // An error from the host is added last, below whatever the state built.
        if (_host.CaptionError is { } error)
            _body.Children.Add(Form.Warning(error));
    }

    void BuildItems()
    {
        // A local copy, so the Remove All lambda removes this list even if a later refresh
        // replaces _items.
        var items = _items;
        if (items.Count == 0)
        {
            _body.Children.Add(Form.Caption(Strings.Pauses_NoneFound));
            return;
        }

        var found = new TextBlock
        {
            Text = string.Format(items.Count == 1 ? Strings.Pauses_FoundOne : Strings.Pauses_FoundOther, items.Count),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _body.Children.Add(Form.Row(found, Form.Button(Strings.Pauses_RemoveAll,
            () => _host.RemoveSpeech(items), null, null, true)));

        var list = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 24, 0) };
        // A section with no items adds neither a header nor rows.
        void Section(string header, IEnumerable<SpeechItem> section)
        {
            var found = section.ToList();
            if (found.Count == 0) return;
            list.Children.Add(new TextBlock { Text = header, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
            foreach (var item in found) list.Children.Add(Row(item));
        }
        // Pauses come before filler words no matter the enum order, and each section keeps the
        // start-time order from Ordered.
        Section(Strings.Pauses_Pauses, items.Where(i => i.Kind == SpeechItemKind.Pause));
        Section(Strings.Pauses_FillerWords, items.Where(i => i.Kind == SpeechItemKind.Filler));
        // The list scrolls once it is taller than 320, and horizontal scrolling is off so long
        // rows are trimmed instead.
        _body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
    }

    // A row seeks to the item, previews it, or removes it. Pauses also show
    // their time beside the link.
    Control Row(SpeechItem item)
    {
        // Item times are passed through the host's VideoTime before display, and the signature
        // compares them the same way.
        var timecode = Localization.TimeText(_host.VideoTime(item.Start));
        var go = Form.Link(
            item.Kind == SpeechItemKind.Pause
                ? string.Format(Strings.Pauses_PauseOf, Seconds(item.Length))
                : string.Format(Strings.Pauses_FillerAt, item.Word, timecode),
            () => _host.Seek(item.Kind == SpeechItemKind.Pause ? item.Start : Math.Max(item.Start - 0.05, 0)),
            Palette.Text);
        go.HorizontalAlignment = HorizontalAlignment.Left;
        // Long labels end in an ellipsis, but only when the link's content is a TextBlock.
        if (go.Content is TextBlock trimmed) trimmed.TextTrimming = TextTrimming.CharacterEllipsis;

        // The link fills the first column. The time, preview and remove controls take only their
        // natural widths, and the time column stays empty for fillers.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), ColumnSpacing = 6 };
        row.Children.Add(go);
        if (item.Kind == SpeechItemKind.Pause)
        {
            var time = new TextBlock
            {
                Text = timecode,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.SecondaryText,
                FontFeatures = FontFeatureCollection.Parse("tnum")
            };
            Grid.SetColumn(time, 1);
            row.Children.Add(time);
        }
        // The actual run of speech in the video, to hear what was found.
        var play = Form.IconButton("\uF606", () => _host.PreviewSpeech(item), Strings.Pauses_Preview);
        Grid.SetColumn(play, 2);
        row.Children.Add(play);
        // Removes just this item, passed as a one-element list.
        var remove = Form.Button(Strings.Pauses_Remove, () => _host.RemoveSpeech([item]));
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);
        return row;
    }
}
