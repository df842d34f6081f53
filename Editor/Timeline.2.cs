using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorveTra.Core;
using System;
using System.Globalization;
using System.Linq;
using TorveTra.Resources;
using i18n = TorveTra.Foundation.Localization;

namespace TorveTra.Editor;

/// <summary>The editor timeline: the video lane over the video duration with
/// trim handles, cut and speed segments, then the blur band, the zoom lane and,
/// when present, camera-moment, text, caption and chapter lanes. Pointer down +
/// drag edits; release commits through the model.</summary>
public sealed class Timeline : Control
{
    const double VideoHeight = 30, ZoomHeight = 20, TextHeight = 18;
    const double CaptionHeight = 14, ChapterHeight = 16, MomentHeight = 16;

    /// <summary>The lane anatomy of the current project — which lanes exist, at
    /// which offsets, how tall the control is. Blurs sit tight under the video
    /// lane when there are any; camera moments, text overlays, captions and then
    /// chapter ticks sit below the zoom lane. One source for Render, the hit tests
    /// and the requested height (MeasureOverride).</summary>
    private sealed record Lanes(
        double? Blurs, double Zooms, double? Moments, double? Texts, double? Captions,
        double? Chapters, double Height);

    private readonly EditorModel _model;
    private DragKind _drag;
    private Point _pressPoint;
    private Guid _dragZoom;
    /// <summary>Seconds of the dragged edge (trims) or start offset (zoom moves).</summary>
    private double _dragValue;
    private bool _moved;

    public Timeline(EditorModel model)
    {
        _model = model;
        ClipToBounds = false;
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Arrow);
        // The lane set depends on the project, so the control's height has to
        // grow and shrink as lanes appear and disappear; re-laying out is cheap.
        model.Changed += Refresh;
        model.TimeChanged += InvalidateVisual;
    }

    /// <summary>Re-measure after the lane set may have changed, then repaint —
    /// `InvalidateMeasure` so an appeared lane can push the control taller or
    /// shorter, which `InvalidateVisual` alone would not.</summary>
    private void Refresh()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>The lane layout from the current project: each present lane,
    /// in order, with its canvas offset and the control's total height.</summary>
    private Lanes Layout()
    {
        var project = _model.Style;
        double height = VideoHeight;
        double? blurs = null, moments = null, texts = null, captions = null, chapters = null;
        if (project.Blurs.Count > 0) { blurs = height + 2; height += 5; }
        var zooms = height + 4; height = zooms + ZoomHeight;
        if (_model.HasCamera && project.CameraMoments.Count > 0) { moments = height + 4; height += ZoomHeight; }
        if (project.Texts.Count > 0 || project.Callouts.Count > 0) { texts = height + 4; height += 22; }
        if (project.Captions.Count > 0) { captions = height + 4; height += TextHeight; }
        if (project.Chapters.Count > 0) { chapters = height + 4; height += ZoomHeight; }
        return new Lanes(blurs, zooms, moments, texts, captions, chapters, height);
    }

    /// <summary>Requests this control's full layout height, pulled from the same
    /// Layout() Render, HoverTarget, and OnPointerPressed derive their geometry from —
    /// one source for the anatomy, so the strip shows every lane drawn below VideoHeight.</summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(0, Layout().Height);

    /// <summary>The full duration a lane spans — the project's total, never zero,
    /// so nothing divides by it. X and Time map through this.</summary>
    private double Duration => Math.Max(_model.Project.Duration, 0.01);
    private double X(double time) => time / Duration * Bounds.Width;
    private double Time(double x) => Math.Clamp(x / Math.Max(Bounds.Width, 1) * Duration, 0, Duration);

    /// <summary>The zoom list with the in-flight body or edge drag applied — what
    /// the lane paints, so a grabbed clip or resizing edge follows the pointer
    /// before release, while the hover probe and release handler keep reading the
    /// committed list. Nothing here commits; writes go through
    /// MoveZoom/ResizeZoom on release. A body grip slides the zoom's whole window
    /// by _dragValue; a start/end edge grip resizes that one edge.</summary>
    private System.Collections.Generic.List<ZoomEdit> ShownZooms => _drag switch
    {
        DragKind.ZoomMove when _moved => ZoomEdits.Moving(_model.ZoomItems, _dragZoom, _dragValue, Duration),
        DragKind.ZoomStart when _moved => ZoomEdits.Resizing(_model.ZoomItems, _dragZoom, ZoomEdits.Edge.Start, _dragValue, Duration),
        DragKind.ZoomEnd when _moved => ZoomEdits.Resizing(_model.ZoomItems, _dragZoom, ZoomEdits.Edge.End, _dragValue, Duration),
        _ => _model.ZoomItems,
    };

    public override void Render(DrawingContext context)
    {
        var lanes = Layout();
        var project = _model.Style;
        var width = Bounds.Width;
        var trimStart = _drag == DragKind.TrimStart && _moved ? _dragValue : project.Edits.TrimStart;
        var trimEnd = _drag == DragKind.TrimEnd && _moved ? _dragValue : project.Edits.End(Duration);

        // The video lane is one continuous track, with segments as their own
        // rounded clips on it.
        var track = Foundation.Palette.Track;
        var accent = Foundation.Palette.AccentColor;
        var onAccent = Foundation.Palette.Text;
        var bold = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Medium);

        context.DrawRectangle(track, null, new RoundedRect(new Rect(0, 0, width, VideoHeight), 6));

        // Every segment lays its own clip down: a sped-up one wears a translucent
        // accent wash with its speed label, a removed one a dark wash with
        // diagonal stripes and a cut glyph.
        foreach (var segment in _model.EditSegments)
        {
            var clip = new Rect(X(segment.Start), 0, Math.Max(X(segment.End) - X(segment.Start), 2), VideoHeight);
            if (segment.IsRemoved)
            {
                using var clipping = context.PushClip(new RoundedRect(clip, 4));
                context.FillRectangle(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), clip);
                // The stripe pattern: diagonal stripes clipped to the clip, in a translucent white.
                var stripe = new Pen(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), 1.5d);
                for (var x = clip.X - VideoHeight; x < clip.Right; x += 8)
                    context.DrawLine(stripe, new Point(x, VideoHeight), new Point(x + VideoHeight, 0));
                if (clip.Width > TextHeight)
                    DrawGlyph(context, "\uF33B", clip.Center, 12,
                        new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)));
            }
            else if (segment.Speed != 1)
            {
                context.DrawRectangle(new SolidColorBrush(accent, 0.22), null, new RoundedRect(clip, 4));
                if (clip.Width > 34)
                    DrawText(context, SpeedBadgeLook.Label(segment.Speed), clip.Center, 10, onAccent, bold, center: true);
            }
        }
        var dim = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
        context.FillRectangle(dim, new Rect(0, 0, Math.Max(X(trimStart), 0), VideoHeight));
        context.FillRectangle(dim, new Rect(X(trimEnd), 0, Math.Max(width - X(trimEnd), 0), VideoHeight));
        // Split points inside the trimmed range.
        foreach (var split in project.Edits.Splits.Where(s => s > trimStart && s < trimEnd))
            context.FillRectangle(Brushes.White, new Rect(X(split) - 1, 0, 2, VideoHeight));
        if (_model.SelectedSegmentStart is not null
            // The effective segment — the model's, so a segment a speedup just
            // inserted (or merged away) highlights right.
            && _model.TargetSegment is var target && target is not null)
        {
            var sel = new Rect(X(target.Value.Start), 0, Math.Max(X(target.Value.End) - X(target.Value.Start), 4), VideoHeight);
            context.DrawRectangle(null, new Pen(new SolidColorBrush(accent), 2),
                new RoundedRect(sel.Deflate(1), 5));
        }

        // Blur regions: a thin band in a fixed lane above the zoom strip — their extent
        // is independent of zooms, so layering them in the strip's rhythm misreads.
        if (lanes.Blurs is { } blurLane)
            foreach (var region in project.Blurs)
                context.DrawRectangle(Foundation.Palette.SecondaryText, null,
                    new RoundedRect(new Rect(X(region.Start), blurLane,
                        Math.Max(X(region.End) - X(region.Start), 2), 3), 1.5));

        // Zoom strip: a raised surface the zoom clips sit on.
        context.DrawRectangle(
            new SolidColorBrush(Foundation.Palette.Dark
                ? Color.FromArgb(24, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0)),
            null, new RoundedRect(new Rect(0, lanes.Zooms, width, ZoomHeight), 5));
        var transition = project.ZoomSettings.Transition;
        foreach (var zoom in ShownZooms)
        {
            var start = X(zoom.Start);
            var span = Math.Max(X(zoom.End) - start, 2);
            var rampSeconds = Math.Min(transition, (zoom.End - zoom.Start) / 2);
            var ramp = Math.Min(Math.Max(X(zoom.Start + rampSeconds) - start, 1) / span, 0.5);
            // The transition: a dimmer surface ramp either end, solid between.
            var amber = Foundation.Palette.Amber;
            var surface = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
            };
            surface.GradientStops.Add(new GradientStop(Color.FromArgb(77, amber.R, amber.G, amber.B), 0));
            surface.GradientStops.Add(new GradientStop(Color.FromArgb(230, amber.R, amber.G, amber.B), ramp));
            surface.GradientStops.Add(new GradientStop(Color.FromArgb(230, amber.R, amber.G, amber.B), 1 - ramp));
            surface.GradientStops.Add(new GradientStop(Color.FromArgb(77, amber.R, amber.G, amber.B), 1));
            var clip = new Rect(start, lanes.Zooms, span, ZoomHeight);
            var isSelected = _model.SelectedZoomId == zoom.Id;
            // The selected zoom's band wears a ring.
            context.DrawRectangle(surface,
                isSelected ? new Pen(onAccent, 2) : null,
                new RoundedRect(isSelected ? clip.Deflate(1) : clip, 5));
            // The depth makes each zoom's weight legible at a glance: the zoom's
            // own depth, or the project's when it has none.
            if (span > 34)
            {
                var depth = $"{(zoom.Depth ?? project.ZoomDepth).ToString("0.0", CultureInfo.InvariantCulture)}x";
                DrawText(context, depth, new Point(start + 6, lanes.Zooms + 10),
                    10, Brushes.White,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold));
                // A manual focus gets a crosshair on the clip.
                if (zoom.Focus is not null && span > 52)
                    DrawGlyph(context, "\uF782", new Point(start + 40, lanes.Zooms + 10), 10, Brushes.White);
            }
        }

        // Click dots: a small dot on the zoom strip wherever a recorded click
        // landed, in a neutral tone that is theme-aware.
        var dotTone = Foundation.Palette.Dark
            ? Color.FromArgb(178, 255, 255, 255) : Color.FromArgb(178, 0, 0, 0);
        var dotBrush = new SolidColorBrush(dotTone);
        foreach (var click in _model.Log.Clicks)
        {
            context.DrawEllipse(dotBrush, null,
                new Point(X(click.Time), lanes.Zooms + 10), 2.5, 2.5);
        }

        // Camera moments sit in their own band below the zoom clips.
        if (lanes.Moments is { } moment)
        {
            foreach (var framed in project.CameraMoments)
            {
                var focused = _model.FocusedMomentId == framed.Id;
                var clip = new Rect(X(framed.Start), moment, Math.Max(X(framed.End) - X(framed.Start), 4), MomentHeight);
                context.DrawRectangle(focused ? new SolidColorBrush(accent, 1) : (IBrush)track, null,
                    new RoundedRect(clip, 4));
                using var clipping = context.PushClip(clip);
                DrawText(context, i18n.Title(framed.Layout), new Point(clip.X + 4, clip.Center.Y),
                    9, focused ? Brushes.White : onAccent, bold);
            }
        }

        // Text overlays and callouts share one band.
        if (lanes.Texts is { } overlayTop)
        {
            foreach (var callout in project.Callouts)
            {
                var clip = new Rect(X(callout.Start), overlayTop,
                    Math.Max(X(callout.End) - X(callout.Start), 4), TextHeight);
                context.DrawRectangle(new SolidColorBrush(accent, 0.35), null, new RoundedRect(clip, 4));
                using var clipping = context.PushClip(clip);
                DrawGlyph(context, i18n.Glyph(callout.Kind),
                    new Point(clip.X + 9, clip.Center.Y), 10, onAccent);
            }
            foreach (var overlay in project.Texts)
            {
                var focused = _model.SelectedTextId == overlay.Id;
                var clip = new Rect(X(overlay.Start), overlayTop,
                    Math.Max(X(overlay.End) - X(overlay.Start), 4), TextHeight);
                context.DrawRectangle(focused ? new SolidColorBrush(accent, 1) : (IBrush)track, null,
                    new RoundedRect(clip, 4));
                using var clipping = context.PushClip(clip);
                DrawText(context, overlay.Text.Split('\n')[0], new Point(clip.X + 5, clip.Center.Y),
                    9, focused ? Brushes.White : onAccent, bold);
            }
        }

        // Captions: the cues as a row of tiny clips, whether or not they are
        // shown on the preview — fainter when they are not.
        if (lanes.Captions is { } captionsTop)
        {
            var tone = new SolidColorBrush(
                (Foundation.Palette.Dark
                    ? Colors.White : Colors.Black), project.ShowCaptions ? 0.25 : 0.10);
            foreach (var cue in project.Captions)
            {
                var clip = new Rect(X(cue.Start), captionsTop,
                    Math.Max(X(cue.End) - X(cue.Start) - 1, 2), CaptionHeight);
                context.DrawRectangle(tone, null, new RoundedRect(clip, 3));
                using var clipping = context.PushClip(clip);
                DrawText(context, cue.Text, new Point(clip.X + 3, clip.Center.Y),
                    8, onAccent, Typeface.Default);
            }
        }
        if (lanes.Chapters is { } chaptersTop)
        {
            foreach (var chapter in project.Chapters)
            {
                var x = X(chapter.Time);
                DrawGlyph(context, "\uF1F6", new Point(x + 2, chaptersTop + 8), 10,
                    Foundation.Palette.SecondaryText);
                using var clipping = context.PushClip(new Rect(x + 8, chaptersTop, 140, ChapterHeight));
                DrawText(context, chapter.Title, new Point(x + 10, chaptersTop + 8), 9,
                    Foundation.Palette.SecondaryText, bold);
            }
        }

        // Playhead: one slim bar across the lanes.
        context.FillRectangle(new SolidColorBrush(accent), new Rect(X(_model.CurrentTime) - 1, 0, 2, lanes.Height));
        DrawHandle(context, X(trimStart), start: true);
        DrawHandle(context, X(trimEnd), start: false);
        if (project.Intro.IsOn)
            DrawChip(context, Strings.Timeline_Intro, X(trimStart) + 13, leading: true,
                showing: _model.IsShowingCard(Core.CardRole.Intro));
        if (project.Outro.IsOn)
            DrawChip(context, Strings.Timeline_Outro, X(trimEnd) - 13, leading: false,
                showing: _model.IsShowingCard(Core.CardRole.Outro));
    }

    /// <summary>Where a card chip sits — one pill per card, beside its trim handle.
    /// The press reads the same rectangles, so the tap target is exactly what is drawn
    /// (the chip's padding included).</summary>
    private Rect ChipRect(string title, double at, bool leading)
    {
        var width = Formatted(title, 9, Brushes.White,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold)).Width + 12;
        return new Rect(leading ? at : at - width, 6, width, TextHeight);
    }

    private void DrawChip(DrawingContext context, string title, double at, bool leading, bool showing)
    {
        var rect = ChipRect(title, at, leading);
        context.DrawRectangle(showing ? Foundation.Palette.Accent : Foundation.Palette.Panel, null,
            new RoundedRect(rect, 9));
        DrawText(context, title, rect.Center, 9, showing ? Brushes.White : Foundation.Palette.Text,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold), center: true);
    }

    /// <summary>Trim grips: a yellow bracket with a chevron, on the inside of its
    /// edge. Start handles sit right of their edge with rounded left and square
    /// right corners; end handles mirror that on the left of theirs.</summary>
    private static void DrawHandle(DrawingContext context, double x, bool start)
    {
        var rect = new Rect(start ? x : x - 10, 0, 10, VideoHeight);
        const double Corner = 5;

        var geometry = new StreamGeometry();
        using (var path = geometry.Open())
        {
            if (start)
            {
                path.BeginFigure(new Point(rect.Right, rect.Top), true);
                path.LineTo(new Point(rect.Left + Corner, rect.Top), true);
                path.ArcTo(new Point(rect.Left, rect.Top + Corner), new Size(Corner, Corner), 0, false, SweepDirection.CounterClockwise, true);
                path.LineTo(new Point(rect.Left, rect.Bottom - Corner), true);
                path.ArcTo(new Point(rect.Left + Corner, rect.Bottom), new Size(Corner, Corner), 0, false, SweepDirection.CounterClockwise, true);
                path.LineTo(new Point(rect.Right, rect.Bottom), true);
            }
            else
            {
                path.BeginFigure(new Point(rect.Left, rect.Top), true);
                path.LineTo(new Point(rect.Right - Corner, rect.Top), true);
                path.ArcTo(new Point(rect.Right, rect.Top + Corner), new Size(Corner, Corner), 0, false, SweepDirection.Clockwise, true);
                path.LineTo(new Point(rect.Right, rect.Bottom - Corner), true);
                path.ArcTo(new Point(rect.Right - Corner, rect.Bottom), new Size(Corner, Corner), 0, false, SweepDirection.Clockwise, true);
                path.LineTo(new Point(rect.Left, rect.Bottom), true);
            }
            path.EndFigure(true);
        }

        context.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)), null, geometry);
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)), 1.6d, lineCap: PenLineCap.Round);
        var cx = rect.Center.X;
        var cy = rect.Center.Y;
        var inner = start ? 1.5 : -1.5;
        context.DrawLine(pen, new Point(cx - inner, cy - 4), new Point(cx + inner, cy));
        context.DrawLine(pen, new Point(cx + inner, cy), new Point(cx - inner, cy + 4));
    }

    /// <summary>Builds a single-line FormattedText in the current UI culture —
    /// the layout DrawText and ChipRect share.</summary>
    private static FormattedText Formatted(string text, double size, IBrush brush, Typeface typeface)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush)
        {
            MaxLineCount = 1,
        };

    private static void DrawText(DrawingContext context, string text, Point at, double size,
        IBrush brush, Typeface typeface, bool center = false)
    {
        var layout = Formatted(text, size, brush, typeface);
        context.DrawText(layout, new Point(center ? at.X - layout.Width / 2 : at.X, at.Y - layout.Height / 2));
    }

    private static void DrawGlyph(DrawingContext context, string glyph, Point center, double size, IBrush brush)
    {
        var layout = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Foundation.Icons.Regular, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
            size, brush);
        context.DrawText(layout, new Point(center.X - layout.Width / 2, center.Y - layout.Height / 2));
    }

    /// <summary>The hit target under a pointer position — drives both the cursor
    /// preview while hovering and the press itself. Yields the grip kind directly
    /// over a trim handle or zoom-clip edge, None over empty lane space. Same
    /// geometry the press's drag dispatch uses — one source for hit zones.</summary>
    private DragKind HoverTarget(Avalonia.Point p)
    {
        var lanes = Layout();
        var edits = _model.Style.Edits;
        if (p.Y < VideoHeight)
        {
            if (Math.Abs(p.X - (X(edits.TrimStart) + 5)) <= 7) return DragKind.TrimStart;
            if (Math.Abs(p.X - (X(edits.End(Duration)) - 5)) <= 7) return DragKind.TrimEnd;
        }
        if (p.Y >= lanes.Zooms && p.Y < lanes.Zooms + ZoomHeight)
        {
            foreach (var zoom in _model.ZoomItems)
            {
                var x0 = X(zoom.Start);
                var x1 = X(zoom.End);
                var hitWidth = Math.Min(7, Math.Max(x1 - x0, 2) / 4);
                if (p.X >= x0 && p.X < x0 + hitWidth) return DragKind.ZoomStart;
                if (p.X > x1 - hitWidth && p.X <= x1) return DragKind.ZoomEnd;
            }
        }
        return DragKind.None;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);

        if (_drag == DragKind.None)
        {
            var target = HoverTarget(p);
            Cursor = new Cursor(target is DragKind.TrimStart or DragKind.TrimEnd
                or DragKind.ZoomStart or DragKind.ZoomEnd ? StandardCursorType.SizeWestEast
                : StandardCursorType.Arrow);
            return;
        }
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (Math.Abs(p.X - _pressPoint.X) >= 3) _moved = true;

        switch (_drag)
        {
            case DragKind.Seek:
                _model.Seek(Time(p.X));
                break;
            case DragKind.TrimStart:
            case DragKind.TrimEnd:
                _dragValue = Time(p.X);
                InvalidateVisual();
                break;
            case DragKind.ZoomMove:
                _dragValue = (p.X - _pressPoint.X) / Math.Max(Bounds.Width, 1) * Duration;
                InvalidateVisual();
                break;
            case DragKind.ZoomStart:
            case DragKind.ZoomEnd:
                _dragValue = Time(p.X);
                InvalidateVisual();
                break;
        }
    }

    /// <summary>Fires with a callout's id when its clip in the text band is pressed.</summary>
    public event Action<Guid>? CalloutClicked;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(this);
        _pressPoint = p;
        _moved = false;
        // Capture before anything below: either the press drags (capture must
        // already hold so OnPointerReleased lands here, off-control if need be),
        // or it is a click the release may still re-read as a drag by movement —
        // either way the pointer routes to this control until release.
        e.Pointer.Capture(this);

        var lanes = Layout();
        var project = _model.Style;

        // Card chips: a press on one shows that card.
        if (project.Intro.IsOn
            && ChipRect(Strings.Timeline_Intro, X(project.Edits.TrimStart) + 13, true).Contains(p))
        {
            _model.ShowCard(CardRole.Intro);
            return;
        }
        if (project.Outro.IsOn
            && ChipRect(Strings.Timeline_Outro, X(project.Edits.End(Duration)) - 13, false).Contains(p))
        {
            _model.ShowCard(CardRole.Outro);
            return;
        }

        var hit = HoverTarget(p);
        if (hit is DragKind.TrimStart or DragKind.TrimEnd)
        {
            _drag = hit;
            _dragValue = hit == DragKind.TrimStart ? project.Edits.TrimStart : project.Edits.End(Duration);
            return;
        }
        // A press inside a zoom clip either drags its edge (start or end) or
        // grabs the clip to slide it.
        if (p.Y >= lanes.Zooms && p.Y < lanes.Zooms + ZoomHeight)
            foreach (var zoom in _model.ZoomItems)
                if (p.X >= X(zoom.Start) && p.X <= X(zoom.End))
                {
                    _dragZoom = zoom.Id;
                    _drag = hit is DragKind.ZoomStart or DragKind.ZoomEnd ? hit : DragKind.ZoomMove;
                    _dragValue = 0;
                    return;
                }
        // Camera moments: a press on a moment's band focuses it.
        if (lanes.Moments is { } momentLane && p.Y >= momentLane && p.Y < momentLane + MomentHeight)
            if (project.CameraMoments.FirstOrDefault(m => p.X >= X(m.Start) && p.X <= Math.Max(X(m.End), X(m.Start) + 4)) is { } framed)
            {
                _model.FocusCameraMoment(framed.Id);
                return;
            }
        // Text overlays and callouts share the band: an overlay under the press
        // is selected; otherwise a callout under it raises CalloutClicked.
        if (lanes.Texts is { } overlayLane && p.Y >= overlayLane && p.Y < overlayLane + TextHeight)
        {
            if (project.Texts.LastOrDefault(t => p.X >= X(t.Start) && p.X <= Math.Max(X(t.End), X(t.Start) + 4)) is { } overlay)
            {
                _model.SelectText(overlay.Id);
                return;
            }
            if (project.Callouts.LastOrDefault(c => p.X >= X(c.Start) && p.X <= Math.Max(X(c.End), X(c.Start) + 4)) is { } callout)
            {
                CalloutClicked?.Invoke(callout.Id);
                return;
            }
        }
        // Chapters: tap the tick or its title to jump there.
        if (lanes.Chapters is { } chaptersLane && p.Y >= chaptersLane && p.Y < chaptersLane + ChapterHeight)
            if (project.Chapters.OrderBy(c => Math.Abs(X(c.Time) - p.X)).FirstOrDefault() is { } chapter
                && p.X >= X(chapter.Time) - 4 && p.X <= X(chapter.Time) + 140)
            {
                _model.Seek(chapter.Time);
                return;
            }
        _drag = DragKind.Seek;
        _model.Seek(Time(p.X));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var end = e.GetPosition(this);
        var drag = _drag;
        _drag = DragKind.None;
        e.Pointer.Capture(null);
        switch (drag)
        {
            case DragKind.Seek:
                if (!_moved)
                {
                    // A click (no real drag) on the video lane selects the segment
                    // it lands in; a click elsewhere clears the zoom selection.
                    if (_pressPoint.Y < VideoHeight)
                        _model.SelectSegment(Time(end.X));
                    else if (_model.SelectedZoomId is not null)
                        _model.SelectedZoomId = null;
                }
                break;
            case DragKind.TrimStart when _moved:
                _model.SetTrim(Time(end.X), null);
                break;
            case DragKind.TrimEnd when _moved:
                _model.SetTrim(null, Time(end.X));
                break;
            case DragKind.ZoomMove:
                if (_moved) _model.MoveZoom(_dragZoom, (end.X - _pressPoint.X) / Math.Max(Bounds.Width, 1) * Duration);
                else _model.Seek(Time(end.X));
                _model.SelectedZoomId = _dragZoom;
                break;
            case DragKind.ZoomStart:
            case DragKind.ZoomEnd:
                if (_moved) _model.ResizeZoom(_dragZoom,
                    drag == DragKind.ZoomStart ? ZoomEdits.Edge.Start : ZoomEdits.Edge.End, Time(end.X));
                _model.SelectedZoomId = _dragZoom;
                break;
        }
        InvalidateVisual();
    }

    private enum DragKind { None, Seek, TrimStart, TrimEnd, ZoomMove, ZoomStart, ZoomEnd, Pending }
}
