/*
 * The blur editor's moment row, and the frame its canvas draws the region over. RefreshMoment
 * runs on every form refresh: it names the playhead time and shows the one key button that fits
 * it. The canvas draws the region's area at the editor's time, in the warning colour where the
 * target is lost, and decodes a new frame when the editor asks for one.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using Avalonia;
using Avalonia.Media;

namespace TorveTra.Editor;

public sealed partial class BlurEditor
{
    private void RefreshMoment()
    {
        momentText.Text = Localization.TimeText(_time);
        // A key belongs to a path, within the region's span, away from the anchor that the canvas
        // edits itself. One of the two buttons shows, in the same cell.
        var follow = _region.Follow;
        var keyed = follow?.KeyframeAt(_time) is not null;
        var inSpan = _time >= _region.Start && _time <= _region.End;
        removeKey.IsVisible = keyed;
        addKey.IsVisible = !keyed;
        addKey.IsEnabled = follow is not null && inSpan && !_canvas.EditsAnchor;
    }
}

public sealed partial class FollowCanvas
{
    /// <summary>Decodes the recording at <paramref name="time"/> as the frame drawn under the region.</summary>
    public void ShowFrame(double time) => Load(time);

    protected override void DrawMarks(DrawingContext context)
    {
        var time = _time();
        if (time < _region.Start || time > _region.End) return;
        var rect = Area;
        var colour = IsLost(time) && Palette.Warning is ISolidColorBrush warning ? warning.Color : Palette.Amber;
        var fill = new SolidColorBrush(colour, 0.25);
        var pen = new Pen(new SolidColorBrush(colour), 2, new DashStyle([3, 2], 0));
        context.DrawRectangle(fill, pen, new RoundedRect(rect, 4));
        foreach (var c in Corners(rect))
            context.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(colour), 2), c, 6, 6);
    }
}
