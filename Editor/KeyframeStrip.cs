/*
 * Draws a timeline strip for one region and turns clicks and drags on it into seek requests. X
 * maps a time to a horizontal position inside a 7-pixel inset on each side, and Time is its
 * inverse, so rendering and pointer handling share one scale. Render paints layers in a fixed
 * order: track, region span, lost stretches, anchor, keyframes, then the playhead, so later layers
 * cover earlier ones. Pressing captures the pointer and seeks, moving seeks while the drag flag is
 * set, and releasing clears both.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TorveTra.Editor;

/// Timeline strip for one follow map: where it is tracked (amber = region span),
/// its sparse keyframes (white diamonds) and the anchor, red where tracking was
/// lost. Clicking seeks there.
public sealed class KeyframeStrip : Control
{
    private readonly BlurRegion _region;
    private readonly double _duration;
    private readonly Func<double> _time;
    private readonly Action<double> _seek;
    private bool _dragging;

    public KeyframeStrip(BlurRegion region, double duration, Func<double> time, Action<double> seek)
    {
        _region = region;
        // The 0.01 floor keeps X and Time from dividing by zero when the duration is zero or
        // negative.
        _duration = Math.Max(duration, 0.01);
        _time = time;
        _seek = seek;
        Height = 26;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    private double X(double time)
    {
        const double inset = 7;
        // Times outside the clip are clamped to the ends; for example width 214, duration 10 and
        // time 5 give 7 + 0.5 × 200 = 107.
        return inset + Math.Clamp(time / _duration, 0, 1) * Math.Max(Bounds.Width - inset * 2, 1);
    }

    private double Time(double x)
    {
        const double inset = 7;
        // Inverse of X: with the same numbers, x = 107 gives (107 − 7) / 200 = 0.5, so 5 seconds.
        var fraction = Math.Clamp((x - inset) / Math.Max(Bounds.Width - inset * 2, 1), 0, 1);
        return fraction * _duration;
    }

    public override void Render(DrawingContext context)
    {
        var centre = Bounds.Height / 2;
        context.DrawRectangle(Palette.Track, null, new RoundedRect(new Rect(7, centre - 4, Math.Max(Bounds.Width - 14, 1), 8), 4));

        // Region span
        var start = X(_region.Start);
        var end = X(_region.End);
        // The 2-pixel minimum keeps a zero-length span visible.
        context.DrawRectangle(new SolidColorBrush(Palette.Amber, 0.75), null, new RoundedRect(new Rect(start, centre - 4, Math.Max(end - start, 2), 8), 4));

        // Where tracking was lost
        foreach (var lost in _region.Follow?.Lost ?? [])
        {
            context.FillRectangle(new SolidColorBrush(Color.FromRgb(232, 17, 35)), new Rect(X(lost.Start), centre - 4, Math.Max(X(lost.End) - X(lost.Start), 2), 8));
        }

        // The anchor
        if (_region.Follow is { } follow)
        {
            context.DrawEllipse(Palette.Text, null, new Point(X(follow.Anchor.Time), centre), 3.5, 3.5);
        }

        // Keyframes
        foreach (var frame in _region.Follow?.Keyframes ?? [])
        {
            Diamond(context, new Point(X(frame.Time), centre), 5, Palette.Text);
        }

        // Playhead
        var playhead = X(_time());
        // Drawn last so it stays on top of every marker.
        context.FillRectangle(Palette.Accent, new Rect(playhead - 1, 0, 2, Bounds.Height));
    }

    internal static void Diamond(DrawingContext context, Point center, double radius, IBrush brush)
    {
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            gc.BeginFigure(new Point(center.X, center.Y - radius), true);
            gc.LineTo(new Point(center.X + radius, center.Y));
            gc.LineTo(new Point(center.X, center.Y + radius));
            gc.LineTo(new Point(center.X - radius, center.Y));
            gc.EndFigure(true);
        }
        context.DrawGeometry(brush, new Pen(Palette.Panel, 1), geometry);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left-button press starts a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        // Capturing keeps move and release events coming when the pointer leaves the strip.
        e.Pointer.Capture(this);
        _seek(Snapped(e.GetPosition(this).X));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) _seek(Snapped(e.GetPosition(this).X));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    /// Magnetic timing: dragging near a marker snaps the playhead onto it (≤ 5 px).
    private double Snapped(double x)
    {
        // With no follow map the list is empty and Snapped always falls back to Time(x).
        var markers = (_region.Follow?.Keyframes.Select(k => k.Time) ?? [])
            .Concat(_region.Follow is { } follow ? [follow.Anchor.Time] : [])
            .ToList();
        // Nearest first, so with markers at x 100 and 104 and the pointer at 103, the 104 marker
        // wins.
        foreach (var marker in markers.OrderBy(m => Math.Abs(X(m) - x)))
        {
            if (Math.Abs(X(marker) - x) <= 5) return marker;
        }
        return Time(x);
    }
}
