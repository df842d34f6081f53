/*
 * Edits a copy of one blur region and writes it back to the model only when Done is pressed;
 * Cancel or closing the window drops it. Every control writes straight into that copy and then
 * calls the form's refresh, which runs each registered OnRefresh callback to bring labels, status
 * and buttons up to date. The playhead time in _time is read through getters by the canvas and
 * strip, and ShowMoment is the one place that moves it. Changes to the span, target or anchor all
 * go through FollowIfNeeded, which starts the model's background follow when needed and only
 * applies a result if the path still matches the request. The model's FollowingChanged event keeps
 * the progress display current until the window closes.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using TorveTra.Tracking;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ASL = Avalonia.Layout;
namespace TorveTra.Editor;

/// <summary>
/// Edit where a blur sits, what it covers and when. The region can follow a target over the
/// length of the video, so that it stays on someone who moves.
///
/// The editor opens on the playhead, if there is one, and scrubbing the keyframe strip shows where
/// the region was at that moment.
/// </summary>
public sealed partial class BlurEditor : Window
{
    private readonly EditorModel _model;
    private readonly BlurRegion _region;                  // edited in place, on a copy
    private readonly double _duration;

    private readonly Form _form = new();
    private readonly FollowCanvas _canvas;
    private readonly KeyframeStrip _strip;
    private readonly Button done, addKey, removeKey, lostLink;
    private readonly ProgressBar _progress = new() { Width = 90, Minimum = 0, Maximum = 1, VerticalAlignment = ASL.VerticalAlignment.Center };
    private readonly TextBlock _status = new() { VerticalAlignment = ASL.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly StackPanel status, times;
    private readonly TextBlock momentText, startText, endText, faces;

    /// <summary>
    /// One-shot debounce for decoding the video frame. ShowMoment restarts it on every move and the
    /// tick stops it again, so scrubbing that sends samples every few milliseconds decodes a single
    /// frame 120 ms after the pointer rests.
    /// </summary>
    private readonly DispatcherTimer _frameTimer;
    /// <summary>
    /// Kept within 0 to _duration by the constructor and ShowMoment.
    /// </summary>
    private double _time;
    /// <summary>
    /// Signature of the follow job in flight, or null when none is running. It both blocks a
    /// duplicate request and switches the status row to show progress.
    /// </summary>
    private string? _following;
    /// <summary>
    /// Error text from the last failed follow. It is cleared when a new follow starts or the target
    /// changes.
    /// </summary>
    private string? _problem;

    public double Moment => _time;
    internal BlurRegion Region => _region;

    public BlurEditor(EditorModel model, BlurRegion original, bool isNew, double? at = null)
    {
        _model = model;
        // Every edit lands on this copy, so the model's region is untouched until Done calls
        // SaveBlur.
        _region = original.Copy();
        _duration = model.Project.Duration;
        // For example, at = -2 opens at 0, and 130 in a 120 s project opens at 120.
        _time = Math.Clamp(at ?? model.CurrentTime, 0, _duration);

        // A shape opened now starts a path at the playhead, so that scrubbing does not start
        // dragging it about.
        if (at is not null && _region.Follow is { } f && Math.Abs(f.Anchor.Time - _time) > 0.05
            && f.KeyframeAt(_time) == null)
            f.SetKeyframe(_region.AreaAt(_time), _time);

        Title = isNew ? Strings.Hide_Title : Strings.Hide_EditTitle;
        Width = 820; Height = 760; MinWidth = 640; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The canvas and strip receive a getter rather than a value, so they always draw at the
        // current _time without being told.
        _canvas = new FollowCanvas(model, _region, () => _time);
        // Scrubbing on the strip calls ShowMoment, the same path the lost-target link uses.
        _strip = new KeyframeStrip(_region, _duration, () => _time, ShowMoment);

        // Redrawing on every pointer sample is the same ruinous feedback loop as a viewer.
        _frameTimer = new(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) =>
        { _frameTimer.Stop(); _canvas.ShowFrame(_time); });

        done = new() { Content = Strings.Common_Done, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = ASL.HorizontalAlignment.Center };
        done.Classes.Add("accent");
        // Done is enabled only while both sides are at least 0.005. Any change also redraws the
        // strip and refreshes the form.
        _canvas.Changed += () => { done.IsEnabled = _region.Width >= 0.005 && _region.Height >= 0.005; _strip.InvalidateVisual(); _form.Refresh(); };
        // The flag says whether the anchor moved; only then can the path need following again.
        _canvas.Released += anchorChanged => { if (anchorChanged) FollowIfNeeded(); _form.Refresh(); };

        momentText = new() { VerticalAlignment = ASL.VerticalAlignment.Center,
            FontFeatures = FontFeatureCollection.Parse("tnum"), MinWidth = 44 };
        addKey = Form.Button(Strings.Hide_AddKeyframe, AddKeyframe);
        removeKey = Form.Button(Strings.Hide_RemoveKeyframe, RemoveKeyframe);
        _form.OnRefresh(RefreshMoment);

        // The strip takes the free width, and the time text and key buttons keep their own size.
        var timeline = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 10 };
        timeline.Children.Add(_strip);
        Grid.SetColumn(momentText, 1); timeline.Children.Add(momentText);
        // A Panel lays both buttons over each other in one cell, so this column is as wide as the
        // wider button.
        var keyRow = new Panel();
        keyRow.Children.Add(addKey);
        keyRow.Children.Add(removeKey);
        Grid.SetColumn(keyRow, 2); timeline.Children.Add(keyRow);

        var kind = _form.Segmented(Enum.GetValues<BlurKind>(), k => Localization.Title(k),
            () => _region.Kind, k => _region.Kind = k);
        kind.VerticalAlignment = ASL.VerticalAlignment.Bottom;
        // A region with no strength is shown at 0.5.
        var strength = _form.Slider(Strings.Hide_Strength, () => _region.Strength ?? 0.5,
            v => _region.Strength = v, 0, 1, "%.0f%%", 100);
        // A null choice means no following; SetFollow handles every pick.
        var follow = _form.Picker<BlurTarget?>(Strings.Hide_Follow, HiddenAreaText.Choices,
            f => HiddenAreaText.Title(f), () => _region.Follow?.Target, SetFollow);
        follow.VerticalAlignment = ASL.VerticalAlignment.Bottom;
        // The settings row never compresses, so width has to go to the controls that can take it.
        var settings = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 18 };
        settings.Children.Add(kind);
        Grid.SetColumn(strength, 1); settings.Children.Add(strength);
        Grid.SetColumn(follow, 2); settings.Children.Add(follow);

        status = new StackPanel { Orientation = ASL.Orientation.Horizontal, Spacing = 8, Children = { _progress, _status } };
        lostLink = Form.Link("", () => { if (HiddenAreaText.FirstLost(_region) is { } m) ShowMoment(m); }, Palette.Warning);
        faces = Form.Caption(Strings.Hide_FacesOnComputer);
        _form.OnRefresh(() =>
        {
            // Null while no job is running. While one runs, the model's progress is used, or 0 if
            // it reports none yet.
            var progress = _following == null ? null : (double?)(_model.FollowProgress(_region.Id) ?? 0);
            _progress.IsVisible = progress.HasValue;
            _progress.Value = progress ?? 0;
            // Progress takes precedence: a problem is shown, in the warning colour, only when no
            // follow is running.
            _status.Text = progress.HasValue ? Strings.Hide_Following : _problem ?? "";
            _status.Foreground = _problem != null && !progress.HasValue ? Palette.Warning : Palette.SecondaryText;
            status.IsVisible = progress.HasValue || _problem != null;

            // The lost-target link appears only when nothing is running and there is no problem.
            // It names the first time FirstLost reports.
            string? lost = progress == null && _problem == null && HiddenAreaText.FirstLost(_region) is { } m
                ? string.Format(Strings.Hide_LostTarget, Localization.TimeText(m)) : null;
            lostLink.IsVisible = lost != null;
            // The link's text is set through its TextBlock content, which also enables wrapping.
            if (lostLink.Content is TextBlock tb) { tb.Text = lost ?? ""; tb.TextWrapping = TextWrapping.Wrap; }
            faces.IsVisible = _region.Follow?.Target == BlurTarget.Face;
        });

        startText = new() { VerticalAlignment = ASL.VerticalAlignment.Center,
            FontFeatures = FontFeatureCollection.Parse("tnum") };
        endText = new() { VerticalAlignment = ASL.VerticalAlignment.Center,
            FontFeatures = FontFeatureCollection.Parse("tnum") };
        times = new StackPanel { Orientation = ASL.Orientation.Horizontal, Spacing = 8 };
        times.Children.Add(Form.Label(Strings.Hide_Start));
        times.Children.Add(startText);
        times.Children.Add(Form.Button(Strings.Common_StartAtPlayhead, () =>
        {
            _region.Start = _time;
            // If the end would come before the new start, the end moves 3 s past the playhead,
            // capped at the duration. With end 10, playhead 12 and duration 60, the end becomes
            // 15; with playhead 59 it becomes 60.
            if (_region.End < _region.Start) _region.End = Math.Min(_duration, _time + 3);
            TimesChanged();
        }));
        times.Children.Add(new Border { Width = 8 });
        times.Children.Add(Form.Label(Strings.Hide_End));
        times.Children.Add(endText);
        times.Children.Add(Form.Button(Strings.Common_EndAtPlayhead, () =>
        {
            _region.End = _time;
            // This mirrors the start button: with start 20 and playhead 5, the start becomes 2;
            // with playhead 1 it becomes 0.
            if (_region.Start > _region.End) _region.Start = Math.Max(0, _time - 3);
            TimesChanged();
        }));
        _form.OnRefresh(() =>
        {
            // The row is hidden when the span covers the whole recording within 0.01 s, the same
            // test the toggle below uses.
            times.IsVisible = !(_region.Start <= 0.01 && _region.End >= _duration - 0.01);
            startText.Text = Localization.TimeText(_region.Start);
            endText.Text = Localization.TimeText(_region.End);
        });

        var wholeVideo = _form.Toggle(Strings.Hide_WholeRecording,
            () => _region.Start <= 0.01 && _region.End >= _duration - 0.01,
            on =>
            {
                _region.Start = on ? 0 : _time;
                // Turning the toggle off leaves a 3 s span from the playhead, cut short at the end
                // of the video.
                _region.End = on ? _duration : Math.Min(_duration, _time + 3);
                TimesChanged();
            });

        done.Click += (_, _) => { model.SaveBlur(_region); Close(); };
        var cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = ASL.HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        var buttons = new DockPanel { LastChildFill = false };
        // Only an existing region can be deleted; it is removed by id and the copy is thrown away.
        if (!isNew) buttons.Children.Add(Form.Button(Strings.Editor_Delete, () => { model.RemoveBlur(_region.Id); Close(); }));
        var right = new StackPanel { Orientation = ASL.Orientation.Horizontal, Spacing = 8, Children = { cancel, done } };
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Add(right);

        var intro = new StackPanel { Spacing = 8, Margin = new(0, 0, 0, 12), Children =
        {
            new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.SemiBold },
            new TextBlock { Text = Strings.Hide_Intro, TextWrapping = TextWrapping.Wrap, Foreground = Palette.SecondaryText },
        } };
        var bar = new StackPanel { Spacing = 10, Margin = new(0, 10, 0, 0), Children =
        {
            timeline,
            settings,
            status,
            lostLink,
            faces,
            new StackPanel { Spacing = 6, Children = { wholeVideo, times }},
            buttons,
        } };
        var root = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(intro, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(intro);
        root.Children.Add(bar);
        root.Children.Add(_canvas);
        Content = root;

        model.FollowingChanged += OnFollowing;
        // Unsubscribing on close stops the model from refreshing a closed window, and stopping the
        // timer keeps it from decoding a frame after close.
        Closed += (_, _) => { model.FollowingChanged -= OnFollowing; _frameTimer.Stop(); };
        _form.Refresh();
        // A region may open with a path that does not yet cover its span, so following can start
        // right away.
        FollowIfNeeded();
    }

    private void OnFollowing() => _form.Refresh();

    /// <summary>
    /// Overlays redraw at once, while the costlier frame decode waits for the debounce.
    /// </summary>
    public void ShowMoment(double time)
    {
        _time = Math.Clamp(time, 0, _duration);
        _frameTimer.Stop(); _frameTimer.Start();
        _canvas.InvalidateVisual(); _strip.InvalidateVisual();
        _form.Refresh();
    }

    private void SetFollow(BlurTarget? target)
    {
        // Picking the current target again returns early, so the path and its keyframes are kept.
        if (target == _region.Follow?.Target) return;

        var area = _region.AreaAt(_time);
        // The area at the playhead becomes the region's fixed geometry. Turning following off
        // therefore leaves the blur where it was just seen, and a new target starts from an anchor
        // at that spot. Earlier keyframes are dropped with the old path.
        _region.X = area.X; _region.Y = area.Y; _region.Width = area.Width; _region.Height = area.Height;
        _region.Follow = target is { } t ? new BlurFollow { Target = t, Anchor = BlurFrame.Of(_time, area) } : null;
        _problem = null;
        _canvas.InvalidateVisual(); _strip.InvalidateVisual();
        _form.Refresh();
        FollowIfNeeded();
    }

    private void TimesChanged()
    {
        _strip.InvalidateVisual(); _canvas.InvalidateVisual();
        _form.Refresh();
        FollowIfNeeded();
    }

    private void AddKeyframe()
    {
        // Does nothing without a path, or while the canvas is editing the anchor.
        if (_region.Follow is not { } f || _canvas.EditsAnchor) return;
        f.SetKeyframe(_region.AreaAt(_time), _time);
        _canvas.InvalidateVisual(); _strip.InvalidateVisual();
        _form.Refresh();
    }

    private void RemoveKeyframe()
    {
        _region.Follow?.RemoveKeyframe(_time);
        _canvas.InvalidateVisual(); _strip.InvalidateVisual();
        _form.Refresh();
    }

    private async void FollowIfNeeded()
    {
        // Nothing to do without a path, or when the path already spans start to end.
        if (_region.Follow is not { } follow || follow.Covers(_region.Start, _region.End)) return;
        var signature = FollowJob.Signature(_region, _duration);
        // An identical request is already running. A different signature starts a new job even
        // while an older one runs.
        if (signature == _following) return;
        _following = signature;
        _problem = null;

        // What the path is following, and from where, as it was when asked. The path may be thrown
        // away or replaced before the analysis comes back, and only a matching one takes the result.
        var request = follow.Request;
        var target = follow.Target;
        var anchor = follow.Anchor;
        _form.Refresh();

        try
        {
            var result = await _model.FollowAsync(_region);
            // Put only the curve in, onto the path that is there now.
            if (_region.Follow is { } now && now.Target == target && now.Anchor == anchor)
            {
                // Applied merges the result into the current path, and NotePath records the
                // request the result was made from.
                _region.Follow = result.Applied(now);
                _model.NotePath(_region.Id, request);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure is reported only if the path it was for is still in place.
            if (_region.Follow is { } now && now.Target == target && now.Anchor == anchor)
                _problem = _model.ProblemText(ex);
        }
        finally
        {
            // If a newer request has already replaced this one, its signature stays so its
            // progress keeps showing.
            if (_following == signature) _following = null;
            _canvas.InvalidateVisual(); _strip.InvalidateVisual(); _form.Refresh();
        }
    }
}
