/*
 * Fits content of a given size inside a padded canvas, centered and scaled uniformly, and maps
 * focus points given as fractions of that content onto the canvas and onto zoomed output. The
 * constructor fixes ScreenRect once. Point builds on it, CameraCenter builds on Point, and
 * OutputPoint combines both.
 */
using System;

namespace TorveTra.Core;

public sealed record CanvasLayout
{
    public SizeD Canvas { get; }
    public SizeD Content { get; }

    public RectD ScreenRect { get; }

    public CanvasLayout(SizeD canvas, SizeD content, double padding)
    {
        Canvas = canvas;
        Content = content;
        // Padding is a fraction of the shorter canvas side, and a negative value counts as zero;
        // for example, 1920x1080 with padding 0.05 gives an inset of 54.
        double inset = Math.Max(padding, 0) * Math.Min(canvas.Width, canvas.Height);
        double availableWidth = Math.Max(canvas.Width - 2 * inset, 1);
        double availableHeight = Math.Max(canvas.Height - 2 * inset, 1);
        // The floors of 1 keep the division finite for zero-sized content. Content of 1000x1000 in
        // 1812x972 gives fit = min(1.812, 0.972) = 0.972, so the rect is 972x972 at x 474, y 54.
        double fit = Math.Min(
            availableWidth / Math.Max(content.Width, 1),
            availableHeight / Math.Max(content.Height, 1));
        double width = content.Width * fit;
        double height = content.Height * fit;
        ScreenRect = new RectD((canvas.Width - width) / 2, (canvas.Height - height) / 2, width, height);
    }

    /// <summary>Where a focus, measured down from the top of the screen as clicks are, lies on the canvas, whose y runs up.</summary>
    public PointD Point(FocusPoint focus) => new(
        ScreenRect.MinX + focus.X * ScreenRect.Width,
        ScreenRect.MaxY - focus.Y * ScreenRect.Height);

    public PointD OutputPoint(FocusPoint point, CameraState camera)
    {
        // Scale about the camera center, then move that center to the
        // middle of the output.
        var center = CameraCenter(camera.Focus, camera.Scale);
        var p = Point(point);
        return new PointD(
            (p.X - center.X) * camera.Scale + Canvas.Width / 2,
            (p.Y - center.Y) * camera.Scale + Canvas.Height / 2);
    }

    public PointD CameraCenter(FocusPoint focus, double scale)
    {
        var point = Point(focus);
        // A scale below 1 counts as 1. The clamp keeps a window of Canvas/scale inside the canvas;
        // at width 1920 and scale 2, center x stays within 480..1440.
        double halfWidth = Canvas.Width / (2 * Math.Max(scale, 1));
        double halfHeight = Canvas.Height / (2 * Math.Max(scale, 1));
        return new PointD(
            Math.Clamp(point.X, halfWidth, Math.Max(halfWidth, Canvas.Width - halfWidth)),
            Math.Clamp(point.Y, halfHeight, Math.Max(halfHeight, Canvas.Height - halfHeight)));
    }
}
