/*
 * Draws an editor timeline and turns pointer input on it into edits on the EditorModel it is
 * given. Layout() stacks the lanes under the recording lane and returns their tops. Render, hit
 * testing and MeasureOverride all call it, so drawing and clicks agree on where each lane sits. A
 * drag records its target and a running value in fields; Render previews that value, and only the
 * release writes to the model. Input goes first to any frame-keyframe drag, then to the blur lane,
 * then to the general drag state (trims, zooms, seeking). The model's change events trigger a
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TorveTra.Editor;

public sealed class Timeline : Control
{
    /// <summary>
    /// A blur lane row is 10 pixels tall, with 2 pixels between stacked rows.
    /// </summary>
    private const double BlurRowHeight = 10, BlurRowGap = 2;
    /// <summary>
    /// The blur being dragged, which part was grabbed, and its start and end at press time;
    /// previews are computed from these values, not from the live model.
    /// </summary>
    private (Guid Id, BlurPart Part, double Start, double End)? _blurDrag;
    private Avalonia.Point _blurPress;
    /// <summary>
    /// For a body drag this is a time offset in seconds; for an edge drag it is the absolute time
    /// of the new edge.
    /// </summary>
    private double _blurValue;
    /// <summary>
    /// Set once the pointer has travelled 3 pixels; until then a release counts as a click.
    /// </summary>
    private bool _blurMoved;
    /// <summary>
    /// Fixed lane heights in pixels; the blur lane alone gets its height from how many rows its
    /// regions need.
    /// </summary>
    private const double VideoHeight = 30, ZoomHeight = 20, TextHeight = 18, CaptionHeight = 14, ChapterHeight = 16, MomentHeight = 16;
    private readonly EditorModel _model;
    /// <summary>
    /// The drag started by the last left press outside the blur lane; None when idle.
    /// </summary>
    private DragKind _drag;
    private Avalonia.Point _pressPoint;
    private Guid _dragZoom;   // moves and edge drags both edit this zoom
    /// <summary>
    /// For trims and zoom edges this is an absolute time; for ZoomMove it is a time offset from the
    /// press point.
    /// </summary>
    private double _dragValue;
    /// <summary>
    /// Becomes true after 3 pixels of horizontal travel and separates a drag from a click on
    /// release.
    /// </summary>
    private bool _moved;
    private const double FrameLaneHeight = 16;
    /// <summary>
    /// Id of the frame keyframe being dragged; while it is set, every pointer move and release goes
    /// to the frame-key handlers first.
    /// </summary>
    private Guid? _frameKeyDrag;
    private double _frameKeyTime;            // displayed time of the dragged key
    private Avalonia.Point _frameKeyPress;
    private bool _frameKeyMoved;

    /// <summary>
    /// Sent with a null time to edit the whole region (double-click or the menu's Edit item), or
    /// with the clicked time when the menu adds a keyframe.
    /// </summary>
    public event Action<Guid, double?>? BlurEditRequested;
    /// <summary>The top of the blur lane; null when there are no blurs.</summary>
    internal double? BlurLaneTop => Layout().Blurs;

    /// <summary>
    /// A lane's regions packed into rows: a region sits on the highest row whose regions it
    /// does not overlap, so overlapping ones stack instead of covering one another.
    /// </summary>
    internal static Dictionary<Guid, int> BlurRows(IEnumerable<BlurRegion> regions)
    {
        // Maps each region id to its row; ends holds the latest end time on each row.
        var rows = new Dictionary<Guid, int>();
        var ends = new List<double>();
        // Sorting by start means a region only has to clear each row's last end. Example: A 0–5, B
        // 3–8, C 6–9 gives A row 0, B row 1 (5 is not before 3), and C row 0 (5 is before 6).
        foreach (var region in regions.OrderBy(r => r.Start).ThenBy(r => r.End))
        {
            // The comparison is strict, so a region starting exactly where another ends goes on a
            // new row.
            int row = ends.FindIndex(end => end < region.Start);
            if (row < 0)
            {
                row = ends.Count;
                ends.Add(region.End);
            }
            else
            {
                ends[row] = region.End;
            }
            rows[region.Id] = row;
        }
        return rows;
    }

    /// <summary>
    /// With the highest row index r, the height is (r+1)·10 plus r·2 for the gaps: two rows make 22
    /// pixels. No blurs means no lane.
    /// </summary>
    private static double BlurLaneHeight(ProjectStyle style) =>
        style.Blurs.Count == 0 ? 0
            : (BlurRows(style.Blurs).Values.DefaultIfEmpty(0).Max() + 1) * BlurRowHeight
              + (BlurRows(style.Blurs).Values.Max() ) * BlurRowGap;

    /// <summary>
    /// Row r sits r·12 pixels below the lane top. The width never drops below 4 pixels, so very
    /// short regions can still be seen and hit.
    /// </summary>
    private Rect BlurRect(BlurRegion region, int row, double top)
    {
        double start = region.Start, end = region.End;
        // During a real drag of this region, the rectangle shows the previewed times, not the
        // stored ones.
        if (_blurDrag is { } d && d.Id == region.Id && _blurMoved)
        {
            (start, end) = ShownBlurTimes(d);
        }
        return new Rect(X(start), top + row * (BlurRowHeight + BlurRowGap), Math.Max(X(end) - X(start), 4), BlurRowHeight);
    }

    /// <summary>
    /// A start edge stays between 0 and 0.1 s before the end, and an end edge stays between 0.1 s
    /// after the start and Duration. A body move keeps the length and clamps the start so the
    /// region stays inside the recording. Example: Duration 10, region 2–5, offset +8 gives 7–10.
    /// </summary>
    private (double Start, double End) ShownBlurTimes((Guid Id, BlurPart Part, double Start, double End) drag) => drag.Part switch
    {
        BlurPart.Start => (Math.Clamp(_blurValue, 0, Math.Max(drag.End - 0.1, 0)), drag.End),
        BlurPart.End => (drag.Start, Math.Clamp(_blurValue, Math.Min(drag.Start + 0.1, Duration), Duration)),
        _ => (Math.Clamp(drag.Start + _blurValue, 0, Math.Max(Duration - (drag.End - drag.Start), 0)),
              Math.Clamp(drag.Start + _blurValue, 0, Math.Max(Duration - (drag.End - drag.Start), 0)) + (drag.End - drag.Start))
    };

    private void DrawBlurs(DrawingContext context, double top)
    {
        var style = _model.Style;
        var rows = BlurRows(style.Blurs);
        // Fill for the region's lost spans.
        var overdrawn = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23));
        foreach (var region in style.Blurs)
        {
            var rect = BlurRect(region, rows[region.Id], top);
            bool selected = _model.SelectedBlurId == region.Id;
            // An unfollowed region is plain grey; a followed one is amber, with red for the moments it lost.
            context.DrawRectangle(region.Follow is null ? Palette.SecondaryText : new SolidColorBrush(Palette.Amber, 0.85), selected ? new Pen(Palette.Text, 1.5) : null,
                new RoundedRect(selected ? rect.Deflate(0.5) : rect, 3));
            // The clip keeps lost spans and progress stripes inside the rounded rectangle.
            using (context.PushClip(new RoundedRect(rect, 3)))
            {
                foreach (var span in region.Follow?.Lost ?? new List<BlurSpan>())
                {
                    // Spans are clamped to the region.
                    double from = Math.Max(span.Start, region.Start), to = Math.Min(span.End, region.End);
                    // Spans that fall wholly outside the region clamp to an empty range and are
                    // skipped.
                    if (to > from)
                    {
                        context.FillRectangle(overdrawn, new Rect(X(from), rect.Y, Math.Max(X(to) - X(from), 2), rect.Height));
                    }
                }
                // While following runs, stripes cover the part already analysed.
                if (_model.FollowProgress(region.Id) is { } done)
                {
                    // Stripe colour depends on the theme, so the stripes show on either
                    // background.
                    var sweep = new Pen(new SolidColorBrush(Palette.Dark ? Color.FromArgb(110, 0, 0, 0) : Color.FromArgb(120, 255, 255, 255), 1),
                        2);
                    // done is used as a fraction of the region's width; the seam is where that
                    // fraction ends.
                    double seam = rect.X + rect.Width * done;
                    // Diagonal 45° stripes 6 pixels apart. A stripe that starts left of the seam
                    // is cut where it crosses the seam, so stripes are drawn only from the seam
                    // rightward.
                    for (double x = seam - rect.Height; x < rect.Right; x += 6)
                    {
                        context.DrawLine(sweep, new Point(Math.Max(x, seam), rect.Bottom - Math.Max(seam - x, 0)), new Point(x + rect.Height, rect.Top));
                    }
                }
            }
            // Keyframe diamonds sit on the region's centre line; keyframes outside the region's
            // time span are not drawn.
            foreach (var frame in region.Follow?.Keyframes ?? new List<BlurFrame>())
            {
                if (frame.Time >= region.Start && frame.Time <= region.End)
                {
                    KeyframeStrip.Diamond(context, new Point(X(frame.Time), rect.Center.Y), 4.5, Palette.Text);
                }
            }
        }
    }

    /// <summary>The region span under a point in the blur lane, and where on it.</summary>
    private (BlurRegion Region, BlurPart Part)? BlurAt(Avalonia.Point p, double top)
    {
        // Uses the same row packing as DrawBlurs, so a hit matches what is drawn.
        var style = _model.Style;
        var rows = BlurRows(style.Blurs);
        // Checked in reverse list order, so when regions overlap on screen the one drawn last (on
        // top) wins.
        foreach (var region in style.Blurs.AsEnumerable().Reverse())
        {
            // Hit area: one extra pixel above and below, and 3 pixels beyond each end.
            var rect = BlurRect(region, rows[region.Id], top).Inflate(new Thickness(0, 1));
            if (p.Y < rect.Top || p.Y > rect.Bottom || p.X < rect.Left - 3 || p.X > rect.Right + 3)
            {
                continue;
            }
            // Each end's grab zone is 6 pixels, or a quarter of the width on narrow regions: a
            // 16-pixel region gets 4-pixel edge zones and an 8-pixel body.
            double edge = Math.Min(6, rect.Width / 4);
            return (region, p.X <= rect.Left + edge ? BlurPart.Start : p.X >= rect.Right - edge ? BlurPart.End : BlurPart.Body);
        }
        return null;
    }

    /// <summary>A keyframe diamond a cursor is on, within five pixels.</summary>
    private double? KeyframeNear(BlurRegion region, double x) => region.Follow?.Keyframes
        .Where(k => Math.Abs(X(k.Time) - x) <= 5)
        .OrderBy(k => Math.Abs(X(k.Time) - x))
        .Select(k => (double?)k.Time)
        .FirstOrDefault();

    /// <summary>
    /// Runs before all other press handling, so a press on a blur never seeks or starts another
    /// drag.
    /// </summary>
    private bool PressBlurs(Avalonia.Input.PointerPressedEventArgs e, Avalonia.Point p, double? top)
    {
        if (top is not { } lane || BlurAt(p, lane) is not { } hit) return false;
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsRightButtonPressed)
        {
            // A right-click selects the region before its menu opens.
            _model.SelectedBlurId = hit.Region.Id;
            OpenBlurMenu(hit.Region, p);
            return true;
        }
        // Other buttons fall through to the general press handler.
        if (!properties.IsLeftButtonPressed) return false;
        // A double-click asks for the editor instead of starting a drag.
        if (e.ClickCount >= 2) { BlurEditRequested?.Invoke(hit.Region.Id, null); return true; }
        _blurDrag = (hit.Region.Id, hit.Part, hit.Region.Start, hit.Region.End);
        _blurPress = p;
        // A body drag starts at a zero offset; an edge drag starts at that edge's current time.
        _blurValue = hit.Part == BlurPart.Body ? 0 : hit.Part == BlurPart.Start ? hit.Region.Start : hit.Region.End;
        _blurMoved = false;
        // Capture keeps moves and the release coming here even when the pointer leaves the
        // control.
        e.Pointer.Capture(this);
        return true;
    }

    private bool MoveBlurs(Avalonia.Input.PointerEventArgs e, Avalonia.Point p)
    {
        // Only active while a blur drag is in progress; it does not check which button is held.
        if (_blurDrag is not { } drag) return false;
        if (Math.Abs(p.X - _blurPress.X) >= 3) _blurMoved = true;
        // A body drag converts pixel travel to seconds. Example: width 800, Duration 40, 100
        // pixels is 5 s. Edge drags use the absolute time under the pointer.
        _blurValue = drag.Part == BlurPart.Body ? (p.X - _blurPress.X) / Math.Max(Bounds.Width, 1) * Duration : Time(p.X);
        InvalidateVisual();
        return true;
    }

    private bool ReleaseBlurs(Avalonia.Input.PointerReleasedEventArgs e, Avalonia.Point p)
    {
        if (_blurDrag is not { } drag) return false;
        // The drag is cleared before the model is changed, so a redraw triggered by the model no
        // longer shows the preview.
        _blurDrag = null;
        e.Pointer.Capture(null);
        // A click selects the region and seeks, snapping to a keyframe within 5 pixels when one is
        // there.
        if (!_blurMoved)
        {
            _model.SelectedBlurId = drag.Id;
            var region = _model.Style.Blurs.FirstOrDefault(b => b.Id == drag.Id);
            _model.Seek(region is null ? Time(p.X) : KeyframeNear(region, p.X) ?? Time(p.X));
        }
        else
        {
            // MoveBlur gets the time offset and ResizeBlur gets the new edge time, matching what
            // _blurValue holds for each part.
            if (drag.Part == BlurPart.Body) _model.MoveBlur(drag.Id, _blurValue);
            else _model.ResizeBlur(drag.Id, drag.Part == BlurPart.Start, _blurValue);
        }
        InvalidateVisual();
        return true;
    }

    private bool HoverBlurs(Avalonia.Point p, double? top)
    {
        // Returns true only over a blur, so the caller's general hover logic runs elsewhere.
        if (top is not { } lane || BlurAt(p, lane) is not { } hit) return false;
        // Edges show a resize cursor; the body keeps the arrow.
        Cursor = new Cursor(hit.Part == BlurPart.Body ? StandardCursorType.Arrow : StandardCursorType.SizeWestEast);
        return true;
    }

    private void OpenBlurMenu(BlurRegion region, Avalonia.Point at)
    {
        // Time and keyframe are fixed when the menu opens, so the menu items act on the point that
        // was clicked.
        double time = Time(at.X);
        double? keyframe = KeyframeNear(region, at.X);
        var menu = BlurMenu(region, time, keyframe,
            () => BlurEditRequested?.Invoke(region.Id, null),
            () => BlurEditRequested?.Invoke(region.Id, time),
            k => _model.RemoveBlurKeyframe(region.Id, k),
            () => _model.RemoveBlur(region.Id));
        // Kept so other code in the assembly can reach the open menu.
        BlurContextMenu = menu;
        MenuPlacement.OpenAt(menu, this, at);
    }

    internal ContextMenu? BlurContextMenu { get; private set; }

    /// <summary>Adding and removing keyframe are never both true.</summary>
    internal static ContextMenu BlurMenu(BlurRegion region, double time, double? keyframe,
        Action edit, Action addKeyframe, Action<double> removeKeyframe, Action delete)
    {
        // Items appear in the order they are added: Edit, then a keyframe action if one applies,
        // then a separator and Delete.
        var menu = new ContextMenu();
        // Adds a menu item that runs the given action when clicked.
        void Item(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item(Strings.Common_Edit, edit);
        // On an existing keyframe the menu offers removal; otherwise it offers adding one, but
        // only on a followed region and inside its time span.
        if (keyframe is { } k) Item(Strings.Hide_RemoveKeyframe, () => removeKeyframe(k));
        else if (region.Follow is not null && time >= region.Start && time <= region.End) Item(Strings.Hide_AddKeyframe, addKeyframe);
        menu.Items.Add(new Separator());
        Item(Strings.Editor_Delete, delete);
        return menu;
    }

    /// <summary>A callout chip was clicked.</summary>
    public event Action<Guid>? CalloutClicked;

    public Timeline(EditorModel model)
    {
        _model = model;
        // Child visuals can draw past the control's bounds.
        ClipToBounds = false; // the current-time marker extends below the lane
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Arrow);
        // Refresh, not just a redraw, because a model change can add or remove lanes and so change
        // the height.
        model.Changed += Refresh;
        model.TimeChanged += InvalidateVisual;
        model.FollowingChanged += InvalidateVisual;
    }

    /// <summary>
    /// The measure must be redone as well, since MeasureOverride's height depends on which lanes
    /// exist.
    /// </summary>
    private void Refresh()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Blurs, zooms, camera moments, texts, captions, then chapters; absent lanes leave no gap.</summary>
    private Lanes Layout()
    {
        // Tops are accumulated from the bottom of the recording lane.
        var style = _model.Style;
        double y = VideoHeight;
        // A null top means that lane is absent and takes no space.
        double? blurs = null, moments = null, texts = null, captions = null, chapters = null;
        if (style.Blurs.Count > 0)
        {
            // The blur lane starts 3 pixels below the recording lane. Example: two blur rows give
            // blurs at 33 and zooms at 30+3+22+4 = 59.
            blurs = y + 3;
            y += 3 + BlurLaneHeight(style);
        }
        // The zoom lane is always present, 4 pixels below whatever came before.
        double zooms = y + 4;
        y = zooms + ZoomHeight;
        // Camera moments appear only when the model has a camera and there are moments.
        if (_model.HasCamera && style.CameraMoments.Count > 0)
        {
            moments = y + 4;
            y += MomentHeight + 4;
        }
        // Texts and callouts share one lane.
        if (style.Texts.Count > 0 || style.Callouts.Count > 0)
        {
            texts = y + 4;
            y += TextHeight + 4;
        }
        if (style.Captions.Count > 0)
        {
            captions = y + 4;
            y += CaptionHeight + 4;
        }
        if (style.Chapters.Count > 0)
        {
            chapters = y + 4;
            y += ChapterHeight + 4;
        }
        // The final y is the total height of the lanes, not counting the frame lane.
        return new Lanes(blurs, zooms, moments, texts, captions, chapters, y);
    }

    /// <summary>
    /// Reports no width of its own, so the parent's arrangement decides the width; the height
    /// covers the lanes plus the frame lane when framing is on.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(0, Layout().Height + FrameLaneExtra);

    /// <summary>
    /// Floored at 0.01 s, so X() and Time() never divide by zero on an empty project.
    /// </summary>
    private double Duration => Math.Max(_model.Project.Duration, 0.01);
    /// <summary>
    /// Maps seconds to pixels across the control's current width.
    /// </summary>
    private double X(double time) => time / Duration * Bounds.Width;
    /// <summary>
    /// Maps a pixel to seconds, clamped to the recording. Width is floored at 1 before layout.
    /// </summary>
    private double Time(double x) => Math.Clamp(x / Math.Max(Bounds.Width, 1) * Duration, 0, Duration);

    /// <summary>The zooms with an in-progress edit applied, so every lane shows the same preview.</summary>
    private IReadOnlyList<ZoomEdit> ShownZooms
    {
        get
        {
            // The preview applies only after real movement, so a plain click never shows a shifted
            // zoom.
            var zooms = _model.ZoomItems;
            return _drag switch
            {
                DragKind.ZoomMove when _moved => ZoomEdits.Moving(zooms, _dragZoom, _dragValue, Duration),
                DragKind.ZoomStart when _moved => ZoomEdits.Resizing(zooms, _dragZoom, ZoomEdits.Edge.Start, _dragValue, Duration),
                DragKind.ZoomEnd when _moved => ZoomEdits.Resizing(zooms, _dragZoom, ZoomEdits.Edge.End, _dragValue, Duration),
                _ => zooms
            };
        }
    }

    public override void Render(DrawingContext context)
    {
        var lanes = Layout();
        var style = _model.Style;
        double width = Bounds.Width;
        var edits = style.Edits;
        // Trim edges show the dragged value during a drag and the stored edits otherwise.
        double trimStart = _drag == DragKind.TrimStart && _moved ? _dragValue : edits.TrimStart;
        double trimEnd = _drag == DragKind.TrimEnd && _moved ? _dragValue : edits.End(Duration);

        // The recording lane.
        var trackBrush = Palette.Track;
        var accent = Palette.AccentColor;
        var text = Palette.Text;
        // Typeface for small labels, also reused for the camera moment titles.
        var small = new Typeface(FontFamily.Default, weight: FontWeight.Medium);
        context.DrawRectangle(trackBrush, null, new RoundedRect(new Rect(0, 0, width, VideoHeight), 6));
        // Segments are drawn over the track background. Removed ones are hatched and keep no speed
        // tint; sped-up ones are tinted.
        foreach (var segment in _model.EditSegments)
        {
            var rect = new Rect(X(segment.Start), 0, Math.Max(X(segment.End) - X(segment.Start), 2), VideoHeight);
            if (segment.IsRemoved)
            {
                using (context.PushClip(new RoundedRect(rect, 4)))
                {
                    context.FillRectangle(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), rect);
                    var hatch = new Pen(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), 1.5);
                    for (double x = rect.X - 30; x < rect.Right; x += 8)
                    {
                        context.DrawLine(hatch, new Point(x, 30), new Point(x + 30, 0));
                    }
                    if (rect.Width > 18)
                    {
                        DrawGlyph(context, "\uF33B", rect.Center, 12, new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)));
                    }
                }
                continue;
            }
            // A segment at normal speed adds nothing; other speeds are tinted, and labelled when
            // wider than 34 pixels.
            if (segment.Speed != 1)
            {
                context.DrawRectangle(new SolidColorBrush(accent, 0.22), null, new RoundedRect(rect, 4));
                if (rect.Width > 34)
                {
                    DrawText(context, SpeedBadgeLook.Label(segment.Speed), rect.Center, 10, text, small, center: true);
                }
            }
        }
        // Everything outside the trim range is shaded.
        var dim = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
        context.FillRectangle(dim, new Rect(0, 0, Math.Max(X(trimStart), 0), VideoHeight));
        context.FillRectangle(dim, new Rect(X(trimEnd), 0, Math.Max(width - X(trimEnd), 0), VideoHeight));
        // Splits are drawn only strictly inside the trim range.
        foreach (var split in edits.Splits.Where(s => s > trimStart && s < trimEnd))
        {
            context.FillRectangle(Brushes.White, new Rect(X(split) - 1, 0, 2, VideoHeight));
        }
        // The selected segment is outlined.
        if (_model.SelectedSegmentStart is not null && _model.TargetSegment is { } target)
        {
            // Outline inset by 1 pixel so the 2-pixel stroke stays inside the segment.
            var outline = new Rect(X(target.Start), 0, Math.Max(X(target.End) - X(target.Start), 4), VideoHeight).Deflate(1);
            context.DrawRectangle(null, new Pen(new SolidColorBrush(accent), 2), new RoundedRect(outline, 5));
        }

        // Blurs, then Auto-zoom.
        if (lanes.Blurs is { } blurTop) DrawBlurs(context, blurTop);
        // The zoom lane background depends on the theme.
        context.DrawRectangle(new SolidColorBrush(Palette.Dark ? Color.FromArgb(24, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0)), null,
            new RoundedRect(new Rect(0, lanes.Zooms, width, ZoomHeight), 5));
        // Transition length in seconds, used for the faded ends of each zoom bar.
        double fade = style.ZoomSettings.Transition;
        foreach (var zoom in ShownZooms)
        {
            double left = X(zoom.Start), barWidth = Math.Max(X(zoom.End) - left, 2);
            // Each ramp is at most half the zoom's length, so the in and out ramps never overlap.
            double ramp = Math.Min(fade, (zoom.End - zoom.Start) / 2);
            // Edge is the ramp's share of the bar width, capped at 0.5 so the gradient stops stay
            // in order. Example: 0.5 s transition, zoom 2–4 s, Duration 10, width 1000 gives left
            // 200, bar 200, ramp 50 pixels, edge 0.25, so stops at 0, 0.25, 0.75 and 1.
            double edge = Math.Min(Math.Max(X(zoom.Start + ramp) - left, 1) / barWidth, 0.5);
            var amber = Palette.Amber;
            var fill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(77, amber.R, amber.G, amber.B), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(230, amber.R, amber.G, amber.B), edge));
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(230, amber.R, amber.G, amber.B), 1 - edge));
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(77, amber.R, amber.G, amber.B), 1));
            var barRect = new Rect(left, lanes.Zooms, barWidth, ZoomHeight);
            // Selection draws a 2-pixel border, and the bar is inset by 1 pixel to fit it.
            bool selected = _model.SelectedZoomId == zoom.Id;
            context.DrawRectangle(fill, selected ? new Pen(text, 2) : null,
                new RoundedRect(selected ? barRect.Deflate(1) : barRect, 5));
            // A bar wide enough to read shows its depth, and a focus glyph when it has a focus.
            if (barWidth > 34)
            {
                // A zoom without its own depth shows the style's default depth.
                string badge = SpeedBadgeLook.Times(zoom.Depth ?? style.ZoomDepth);
                DrawText(context, badge, new Point(left + 6, lanes.Zooms + 10), 10, Brushes.White,
                    new Typeface(FontFamily.Default, weight: FontWeight.SemiBold));
                if (zoom.Focus is not null && barWidth > 52)
                {
                    DrawGlyph(context, "\uF782", new Point(left + 40, lanes.Zooms + 10), 10, Brushes.White);
                }
            }
        }

        // Committed clicks: small marks, drawn over the bars.
        var marker = new SolidColorBrush(Palette.Dark ? Color.FromArgb(178, 255, 255, 255) : Color.FromArgb(178, 0, 0, 0));
        // Click marks sit on the zoom lane's centre line.
        foreach (var click in _model.Log.Clicks)
        {
            context.DrawEllipse(marker, null, new Point(X(click.Time), lanes.Zooms + 10), 2.5, 2.5);
        }

        // Camera moments, once there are some.
        if (lanes.Moments is { } momentTop)
        {
            var layoutBrush = small;
            foreach (var moment in style.CameraMoments)
            {
                // The focused moment is filled with the accent and labelled in white.
                bool focused = _model.FocusedMomentId == moment.Id;
                var rect = new Rect(X(moment.Start), momentTop, Math.Max(X(moment.End) - X(moment.Start), 4), MomentHeight);
                context.DrawRectangle(focused ? new SolidColorBrush(accent) : Palette.Track, null, new RoundedRect(rect, 4));
                using (context.PushClip(rect))
                {
                    DrawText(context, Localization.Title(moment.Layout), new Point(rect.X + 4, rect.Center.Y), 9,
                        focused ? Brushes.White : text, layoutBrush);
                }
            }
        }

        // Callouts and texts.
        if (lanes.Texts is { } textTop)
        {
            // Callouts are drawn before texts, so a text overlapping a callout covers it; press
            // handling checks texts first to match.
            foreach (var callout in style.Callouts)
            {
                var rect = new Rect(X(callout.Start), textTop, Math.Max(X(callout.End) - X(callout.Start), 4), TextHeight);
                context.DrawRectangle(new SolidColorBrush(accent, 0.35), null, new RoundedRect(rect, 4));
                using (context.PushClip(rect))
                {
                    DrawGlyph(context, Localization.Glyph(callout.Kind), new Point(rect.X + 9, rect.Center.Y), 10, text);
                }
            }
            foreach (var overlay in style.Texts)
            {
                bool selected = _model.SelectedTextId == overlay.Id;
                var rect = new Rect(X(overlay.Start), textTop, Math.Max(X(overlay.End) - X(overlay.Start), 4), TextHeight);
                context.DrawRectangle(selected ? new SolidColorBrush(accent) : Palette.Track, null, new RoundedRect(rect, 4));
                using (context.PushClip(rect))
                {
                    // Only the text's first line is shown.
                    DrawText(context, overlay.Text.Split('\n')[0], new Point(rect.X + 5, rect.Center.Y), 9,
                        selected ? Brushes.White : text, small);
                }
            }
        }
        if (lanes.Captions is { } captionTop)
        {
            // Cues are fainter while captions are turned off.
            var captionBrush = new SolidColorBrush(Palette.Dark ? Colors.White : Colors.Black, style.ShowCaptions ? 0.25 : 0.1);
            foreach (var cue in style.Captions)
            {
                // One pixel is taken off the width so neighbouring cues keep a visible gap.
                var rect = new Rect(X(cue.Start), captionTop, Math.Max(X(cue.End) - X(cue.Start) - 1, 2), CaptionHeight);
                context.DrawRectangle(captionBrush, null, new RoundedRect(rect, 3));
                using (context.PushClip(rect))
                {
                    DrawText(context, cue.Text, new Point(rect.X + 3, rect.Center.Y), 8, text, Typeface.Default);
                }
            }
        }
        if (lanes.Chapters is { } chapterTop)
        {
            foreach (var chapter in style.Chapters)
            {
                // Each chapter is a glyph at its time with the title clipped to 140 pixels, the
                // same span the press handler accepts.
                double x = X(chapter.Time);
                DrawGlyph(context, "\uF1F6", new Point(x + 2, chapterTop + 8), 10, Palette.SecondaryText);
                using (context.PushClip(new Rect(x + 8, chapterTop, 140, ChapterHeight)))
                {
                    DrawText(context, chapter.Title, new Point(x + 10, chapterTop + 8), 9,
                        Palette.SecondaryText, new Typeface(FontFamily.Default, weight: FontWeight.Medium));
                }
            }
        }

        // The frame lane is drawn below all other lanes, at the total lane height.
        DrawFrameKeys(context, lanes.Height);
        // Current-time marker reaching into the frame lane.
        context.FillRectangle(new SolidColorBrush(accent), new Rect(X(_model.CurrentTime) - 1, 0, 2,
            lanes.Height + FrameLaneExtra));

        // Trim handles are drawn after the lanes so they stay on top.
        DrawHandle(context, X(trimStart), true);
        DrawHandle(context, X(trimEnd), false);

        // Intro and outro chips sit 13 pixels inside the trim edges, just past the 10-pixel
        // handles; the accent fill marks the card being shown.
        if (style.Intro.IsOn) DrawChip(context, Strings.Timeline_Intro, X(trimStart) + 13, true, _model.IsShowingCard(CardRole.Intro));
        if (style.Outro.IsOn) DrawChip(context, Strings.Timeline_Outro, X(trimEnd) - 13, false, _model.IsShowingCard(CardRole.Outro));
    }

    /// <summary>
    /// Shared by drawing and hit testing, so a chip's clickable area is exactly its drawn area.
    /// </summary>
    private Rect ChipRect(string title, double at, bool leading)
    {
        // Width is the measured title plus 12 pixels of padding.
        double chipWidth = Formatted(title, 9, Brushes.White, new Typeface(FontFamily.Default, weight: FontWeight.SemiBold)).Width + 12;
        // A leading chip starts at the given x; a trailing chip ends there.
        return new Rect(leading ? at : at - chipWidth, 6, chipWidth, TextHeight);
    }

    private void DrawChip(DrawingContext context, string title, double at, bool leading, bool showing)
    {
        var rect = ChipRect(title, at, leading);
        context.DrawRectangle(showing ? Palette.Accent : Palette.Panel, null, new RoundedRect(rect, 9));
        DrawText(context, title, rect.Center, 9, showing ? Brushes.White : Palette.Text, new Typeface(FontFamily.Default, weight: FontWeight.SemiBold), center: true);
    }

    private static void DrawHandle(DrawingContext context, double x, bool start)
    {
        // A 10-pixel-wide tab that sits inside the trim range: to the right of x for the start, to
        // the left for the end.
        var rect = new Rect(start ? x : x - 10, 0, 10, VideoHeight);
        const double r = 5;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // Only the outer corners are rounded; the side facing the kept range stays square.
            if (start)
            {
                g.BeginFigure(new Point(rect.Right, rect.Top), true);
                g.LineTo(new Point(rect.Left + r, rect.Top), true);
                g.ArcTo(new Point(rect.Left, rect.Top + r), new Size(r, r), 0, false, SweepDirection.CounterClockwise);
                g.LineTo(new Point(rect.Left, rect.Bottom - r), true);
                g.ArcTo(new Point(rect.Left + r, rect.Bottom), new Size(r, r), 0, false, SweepDirection.CounterClockwise);
                g.LineTo(new Point(rect.Right, rect.Bottom), true);
            }
            else
            {
                g.BeginFigure(new Point(rect.Left, rect.Top), true);
                g.LineTo(new Point(rect.Right - r, rect.Top), true);
                g.ArcTo(new Point(rect.Right, rect.Top + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
                g.LineTo(new Point(rect.Right, rect.Bottom - r), true);
                g.ArcTo(new Point(rect.Right - r, rect.Bottom), new Size(r, r), 0, false, SweepDirection.Clockwise);
                g.LineTo(new Point(rect.Left, rect.Bottom), true);
            }
            g.EndFigure(true);
        }
        context.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)), null, geometry);
        var chevron = new Pen(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), 1.6, lineCap: PenLineCap.Round);
        // The chevron's sign follows the side, so the start handle shows ">" and the end handle
        // "<".
        double cx = rect.Center.X, cy = rect.Center.Y, d = start ? 1.5 : -1.5;
        context.DrawLine(chevron, new Point(cx - d, cy - 4), new Point(cx + d, cy));
        context.DrawLine(chevron, new Point(cx + d, cy), new Point(cx - d, cy + 4));
    }

    /// <summary>
    /// Single-line text in the current UI culture, used both to measure and to draw.
    /// </summary>
    private static FormattedText Formatted(string text, double size, IBrush brush, Typeface typeface) => new(
        text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush) { MaxLineCount = 1 };

    private static void DrawText(DrawingContext context, string text, Point at, double size, IBrush brush, Typeface typeface, bool center = false)
    {
        var formatted = Formatted(text, size, brush, typeface);
        // Always centred vertically on the point, and horizontally only when center is set.
        context.DrawText(formatted, new Point(center ? at.X - formatted.Width / 2 : at.X, at.Y - formatted.Height / 2));
    }

    /// <summary>An icon glyph centred on a point.</summary>
    private static void DrawGlyph(DrawingContext context, string glyph, Point center, double size, IBrush brush)
    {
        // Glyphs use the icon font and the invariant culture, so their placement does not depend
        // on the UI language.
        var formatted = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(Icons.Regular), size, brush);
        context.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    // MARK: - Input

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        // Priority order: a frame-key drag, then a blur drag, then hover or the general drag.
        base.OnPointerMoved(e);
        if (DragFrameKey(e)) return;
        var p = e.GetPosition(this);
        if (MoveBlurs(e, p)) return;
        if (_drag == DragKind.None)
        {
            if (HoverBlurs(p, Layout().Blurs)) return;
            var target = HoverTarget(p);
            // Resize cursor over trim handles and zoom edges, arrow elsewhere.
            Cursor = new Cursor(target is DragKind.ZoomStart or DragKind.ZoomEnd or DragKind.TrimStart or DragKind.TrimEnd
                ? StandardCursorType.SizeWestEast : StandardCursorType.Arrow);
            return;
        }
        // A general drag follows the pointer only while the left button is held.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (Math.Abs(p.X - _pressPoint.X) >= 3) _moved = true;
        switch (_drag)
        {
            // Seek drags update the playhead live; the other drags only change the preview until
            // release.
            case DragKind.Seek: _model.Seek(Time(p.X)); break;
            case DragKind.TrimStart: case DragKind.TrimEnd: _dragValue = Time(p.X); InvalidateVisual(); break;
            // ZoomMove stores seconds of travel from the press point, not an absolute time.
            case DragKind.ZoomMove: _dragValue = (p.X - _pressPoint.X) / Math.Max(Bounds.Width, 1) * Duration; InvalidateVisual(); break;
            case DragKind.ZoomStart: case DragKind.ZoomEnd: _dragValue = Time(p.X); InvalidateVisual(); break;
        }
    }

    /// <summary>What the pointer is over, before any drag has picked a target.</summary>
    private DragKind HoverTarget(Avalonia.Point p)
    {
        // Tests use stored values, not drag previews, because this runs before any drag begins.
        var lanes = Layout();
        var edits = _model.Style.Edits;
        if (p.Y < VideoHeight)
        {
            // The start handle's centre is 5 pixels inside the trim edge; with a 7-pixel tolerance
            // its hit span is 2 pixels outside to 12 inside.
            if (Math.Abs(p.X - (X(edits.TrimStart) + 5)) <= 7) return DragKind.TrimStart;
            if (Math.Abs(p.X - (X(edits.End(Duration)) - 5)) <= 7) return DragKind.TrimEnd;
        }
        // Zoom edges count only within the zoom lane's band.
        if (p.Y >= lanes.Zooms && p.Y < lanes.Zooms + ZoomHeight)
        {
            foreach (var zoom in _model.ZoomItems)
            {
                double left = X(zoom.Start), right = X(zoom.End);
                // Each edge's grab zone is 7 pixels, or a quarter of the width on narrow bars; the
                // first zoom in list order whose edge is hit wins.
                double grab = Math.Min(7, Math.Max(right - left, 2) / 4);
                if (p.X >= left && p.X < left + grab) return DragKind.ZoomStart;
                if (p.X > right - grab && p.X <= right) return DragKind.ZoomEnd;
            }
        }
        return DragKind.None;
    }

    /// <summary>
    /// Hit tests go in a fixed order: blurs, intro and outro chips, trim handles, frame keys,
    /// zooms, camera moments, texts and callouts, chapters, then seek.
    /// </summary>
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var press = e.GetPosition(this);
        // Blurs take any button; everything after this needs the left button.
        if (PressBlurs(e, press, Layout().Blurs)) return;
        var point = e.GetCurrentPoint(this);
        var properties = point.Properties;
        if (!properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        _pressPoint = p;
        _moved = false;
        // Captured for every left press, including clicks that do no drag; the release handler
        // frees it.
        e.Pointer.Capture(this);
        var lanes = Layout();
        var style = _model.Style;

        // Chip rectangles are built from the stored trim edges, the same way Render places them.
        if (style.Intro.IsOn && ChipRect(Strings.Timeline_Intro, X(style.Edits.TrimStart) + 13, true).Contains(p))
        {
            _model.ShowCard(CardRole.Intro);
            return;
        }
        if (style.Outro.IsOn && ChipRect(Strings.Timeline_Outro, X(style.Edits.End(Duration)) - 13, false).Contains(p))
        {
            _model.ShowCard(CardRole.Outro);
            return;
        }

        // A trim handle wins over everything beneath it.
        var target = HoverTarget(p);
        if (target is DragKind.TrimStart or DragKind.TrimEnd)
        {
            _drag = target;
            // The drag value starts at the current edge, so the handle does not jump before the
            // pointer moves.
            _dragValue = target == DragKind.TrimStart ? style.Edits.TrimStart : style.Edits.End(Duration);
            return;
        }
        // Runs after trim handles, so a handle drawn over a keyframe still wins.
        if (PressFrameKey(p)) return;
        if (p.Y >= lanes.Zooms && p.Y < lanes.Zooms + ZoomHeight)
        {
            foreach (var zoom in _model.ZoomItems)
            {
                // Inclusive bounds, so a press on either edge pixel still picks the zoom.
                if (p.X < X(zoom.Start) || p.X > X(zoom.End)) continue;
                _dragZoom = zoom.Id;
                // The edge kind comes from HoverTarget; a press elsewhere on the bar moves the
                // whole zoom.
                _drag = target is DragKind.ZoomStart or DragKind.ZoomEnd ? target : DragKind.ZoomMove;
                _dragValue = 0;
                return;
            }
        }

        // Camera moments and texts are click, not drag: selecting which one the inspector edits.
        if (lanes.Moments is { } momentTop && p.Y >= momentTop && p.Y < momentTop + MomentHeight
            && style.CameraMoments.FirstOrDefault(m => p.X >= X(m.Start) && p.X <= Math.Max(X(m.End), X(m.Start) + 4)) is { } moment)
        {
            // Hit width is at least 4 pixels, matching the drawn minimum.
            _model.FocusCameraMoment(moment.Id);
            return;
        }
        if (lanes.Texts is { } textTop && p.Y >= textTop && p.Y < textTop + TextHeight)
        {
            // The last match is the one drawn on top.
            if (style.Texts.LastOrDefault(t => p.X >= X(t.Start) && p.X <= Math.Max(X(t.End), X(t.Start) + 4)) is { } overlay)
            {
                _model.SelectText(overlay.Id);
                return;
            }
            // A callout raises its own event instead.
            if (style.Callouts.LastOrDefault(c => p.X >= X(c.Start) && p.X <= Math.Max(X(c.End), X(c.Start) + 4)) is { } callout)
            {
                CalloutClicked?.Invoke(callout.Id);
                return;
            }
        }
        // The nearest chapter by pixel wins; it counts only from 4 pixels before its mark to 140
        // pixels after.
        if (lanes.Chapters is { } chapterTop && p.Y >= chapterTop && p.Y < chapterTop + ChapterHeight
            && style.Chapters.OrderBy(c => Math.Abs(X(c.Time) - p.X)).FirstOrDefault() is { } chapter
            && p.X >= X(chapter.Time) - 4 && p.X <= X(chapter.Time) + 140)
        {
            _model.Seek(chapter.Time);
            return;
        }

        // A press on nothing else seeks at once and starts a scrub.
        _drag = DragKind.Seek;
        _model.Seek(Time(p.X));
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Handlers go in the same priority order as in OnPointerMoved.
        if (ReleaseFrameKey(e)) return;
        var p = e.GetPosition(this);
        if (ReleaseBlurs(e, p)) return;
        // A right-click release in the frame lane opens that lane's menu.
        if (e.InitialPressMouseButton == MouseButton.Right && OpenFrameKeyMenu(p)) return;
        // The drag is read and cleared before the model is changed, so the redraw after the change
        // shows the committed state without the preview.
        var drag = _drag;
        _drag = DragKind.None;
        e.Pointer.Capture(null);
        switch (drag)
        {
            case DragKind.Seek:
                // A click, not a drag, in the video lane selects a recording segment.
                if (!_moved)
                {
                    // Whether the click was in the video lane is judged at the press point; the
                    // segment is chosen at the release point.
                    if (_pressPoint.Y < VideoHeight) _model.SelectSegment(Time(p.X));
                    // A click in the lanes, not on an item, clears the zoom selection.
                    else if (_model.SelectedZoomId is not null) _model.SelectedZoomId = null;
                }
                break;
            case DragKind.TrimStart:
                // Commits the release position, which equals the last preview because both come
                // from Time(p.X).
                if (_moved) _model.SetTrim(Time(p.X), null);
                break;
            case DragKind.TrimEnd:
                if (_moved) _model.SetTrim(null, Time(p.X));
                break;
            case DragKind.ZoomMove:
                // The offset is worked out again from the release point. An unmoved press seeks;
                // either way the zoom ends up selected.
                if (_moved) _model.MoveZoom(_dragZoom, (p.X - _pressPoint.X) / Math.Max(Bounds.Width, 1) * Duration);
                else _model.Seek(Time(p.X));
                _model.SelectedZoomId = _dragZoom;
                break;
            case DragKind.ZoomStart or DragKind.ZoomEnd:
                if (_moved) _model.ResizeZoom(_dragZoom, drag == DragKind.ZoomStart ? ZoomEdits.Edge.Start : ZoomEdits.Edge.End, Time(p.X));
                _model.SelectedZoomId = _dragZoom;
                break;
        }
        InvalidateVisual();
    }

    private enum DragKind { None, Seek, TrimStart, TrimEnd, ZoomMove, ZoomStart, ZoomEnd, Pending }
    private enum BlurPart { Body, Start, End }

    /// <summary>
    /// Lane tops from Layout(); a null top means the lane is absent. Height is the bottom of the
    /// last lane.
    /// </summary>
    private sealed record Lanes(double? Blurs, double Zooms, double? Moments, double? Texts, double? Captions, double? Chapters, double Height);

    internal ContextMenu? FrameKeyMenu { get; private set; }

    /// <summary>
    /// The frame lane adds its 16 pixels plus a 4-pixel gap only while framing is on.
    /// </summary>
    private double FrameLaneExtra => _model.IsFramed ? FrameLaneHeight + 4 : 0;

    private Rect FrameLane(double top) => new(0, top + 4, Bounds.Width, FrameLaneHeight);
    internal Rect FrameLaneRect => FrameLane(Layout().Height);

    /// <summary>
    /// Always false while the project is not framed.
    /// </summary>
    private bool InFrameLane(Avalonia.Point p) => _model.IsFramed && FrameLaneRect.Contains(p);

    /// <summary>Keyframes as they render, with a key being dragged already at its new home.</summary>
    private IReadOnlyList<FrameKeyframe> ShownFrameKeys => _frameKeyDrag is { } dragging && _frameKeyMoved
        ? FrameKeyframes.Moving(_model.FrameKeys, dragging, _frameKeyTime, Duration)
        : _model.FrameKeys;

    /// <summary>The keyframe under a pointer in the frame lane, within six pixels.</summary>
    internal FrameKeyframe? FrameKeyAt(Avalonia.Point p) => InFrameLane(p)
        ? _model.FrameKeys.Where(k => Math.Abs(X(k.Time) - p.X) <= 6).OrderBy(k => Math.Abs(X(k.Time) - p.X)).FirstOrDefault()
        : null;

    /// <summary>
    /// Uses ShownFrameKeys so a dragged key is drawn at its preview position.
    /// </summary>
    private void DrawFrameKeys(DrawingContext context, double top)
    {
        if (!_model.IsFramed) return;
        var lane = FrameLane(top);
        context.DrawRectangle(new SolidColorBrush(Palette.Dark ? Color.FromArgb(24, 255, 255, 255) :
            Color.FromArgb(18, 0, 0, 0)), null, new RoundedRect(lane, 5));
        var keys = ShownFrameKeys;
        var accent = Palette.AccentColor;
        // An empty lane shows a label and no run.
        if (keys.Count == 0)
        {
            using var clip = context.PushClip(lane);
            DrawText(context, Strings.Frame_Keyframe, new Point(lane.X + 6, lane.Center.Y), 9,
                Palette.SecondaryText, new Typeface(FontFamily.Default, weight: FontWeight.Medium));
            return;
        }
        // The keyed run, fading in and out at its ends.
        double from = X(keys[0].Time - 0.6), to = X(keys[^1].Time + 0.6);
        // The run is clamped to the lane and is at least 2 pixels wide.
        var runHome = new Rect(Math.Max(from, 0), lane.Y + 3, Math.Max(Math.Min(to, lane.Right) - Math.Max(from, 0), 2), lane.Height - 6);
        // Lead is the share of the run used by the 0.6 s fade, capped at half. Example: Duration
        // 60, width 600, keys at 10 s and 20 s give a run from 94 to 206, 112 pixels wide, so lead
        // is 6/112, about 0.054.
        double lead = Math.Min(X(0.6) - X(0), runHome.Width / 2) / Math.Max(runHome.Width, 1);
        var fade = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 0));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(90, accent.R, accent.G, accent.B), lead));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(90, accent.R, accent.G, accent.B), 1 - lead));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1));
        context.DrawRectangle(fade, null, new RoundedRect(runHome, 3));

        // While a key is dragged it is highlighted in place of the selected key.
        var shownId = _frameKeyDrag ?? _model.SelectedFrameKeyId;
        foreach (var key in keys)
        {
            bool selected = key.Id == shownId;
            // The highlighted diamond is a pixel larger and has a white outline.
            double radius = selected ? 6 : 5;
            var center = new Point(X(key.Time), lane.Center.Y);
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(center.X, center.Y - radius), true);
                g.LineTo(new Point(center.X + radius, center.Y), true);
                g.LineTo(new Point(center.X, center.Y + radius), true);
                g.LineTo(new Point(center.X - radius, center.Y), true);
                g.EndFigure(true);
            }
            context.DrawGeometry(selected ? new SolidColorBrush(accent) : Palette.Text, selected ? new Avalonia.Media.Pen(Brushes.White, 1.5) : null, geometry);
        }
    }

    /// <summary>Starts dragging the keyframe under a point, if there is one.</summary>
    private bool PressFrameKey(Avalonia.Point p)
    {
        // Hit testing uses stored key times within 6 pixels; the pointer is already captured by
        // OnPointerPressed.
        if (FrameKeyAt(p) is not { } key) return false;
        _frameKeyDrag = key.Id;
        _frameKeyTime = key.Time;
        _frameKeyPress = p;
        _frameKeyMoved = false;
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Returns true for the whole drag, so no other move handling runs even if the button is
    /// released outside.
    /// </summary>
    private bool DragFrameKey(Avalonia.Input.PointerEventArgs e)
    {
        if (_frameKeyDrag is null) return false;
        var p = e.GetPosition(this);
        if (Math.Abs(p.X - _frameKeyPress.X) >= 3) _frameKeyMoved = true;
        if (_frameKeyMoved)
        {
            // The preview time changes only after 3 pixels of movement, so a click never shifts
            // the key.
            _frameKeyTime = Time(p.X);
            InvalidateVisual();
        }
        return true;
    }

    private bool ReleaseFrameKey(Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (_frameKeyDrag is not { } dragging) return false;
        _frameKeyDrag = null;
        e.Pointer.Capture(null);
        // A drag commits the time at release; a click selects the key.
        if (_frameKeyMoved) _model.MoveFrameKey(dragging, Time(e.GetPosition(this).X));
        else _model.SelectFrameKey(dragging);
        _frameKeyMoved = false;
        InvalidateVisual();
        return true;
    }

    internal bool OpenFrameKeyMenu(Avalonia.Point p)
    {
        // Returns false outside the frame lane, so the right-click release falls through to the
        // general handling.
        if (!InFrameLane(p)) return false;
        var key = FrameKeyAt(p);
        double time = Time(p.X);
        var menu = new ContextMenu();
        void Item(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // On a key the menu offers removing it or clearing all keys; elsewhere it offers adding a
        // key at the clicked time.
        if (key is not null)
        {
            Item(Strings.Frame_RemoveKeyframe, () => _model.RemoveFrameKey(key.Id));
            Item(Strings.Frame_BackToAutomatic, _model.ClearFrameKeys);
        }
        else
        {
            Item(Strings.Frame_AddKeyframe, () => _model.AddFrameKey(time));
        }
        // Kept so other code in the assembly can reach the open menu.
        FrameKeyMenu = menu;
        MenuPlacement.OpenAt(menu, this, p);
        return true;
    }
}
