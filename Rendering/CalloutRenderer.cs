using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Callouts baked into the source picture: boxes, circles, arrows, highlights, the
/// spotlight, numbers and notes, each growing in and fading as <see cref="CalloutAnimator"/> says.</summary>
public static class CalloutRenderer
{
    /// <summary>The active callouts on a picture of this size. Their points are fractions of it,
    /// y down; <paramref name="pointScale"/> turns recorded points into its pixels.</summary>
    public static void Composite(SKCanvas canvas, IReadOnlyList<Callout> callouts, double time, SKSize size, double pointScale)
    {
        var k = (float)Math.Max(pointScale, 0.1);
        foreach (var callout in callouts)
        {
            if (CalloutAnimator.Look(callout, time) is not var (look, opacity) || opacity <= 0.004) continue;
            // A callout with an entrance comes in as that animation, drawn settled on a layer of
            // its own; highlights only fade.
            var entering = callout.Kind == CalloutKind.Highlight ? 0
                : EntranceFrames.Seconds(callout.Entrance, callout.End - callout.Start);
            if (entering > 0 && time - callout.Start < entering)
            {
                Enter(canvas, callout, (time - callout.Start) / entering, size, pointScale);
                continue;
            }
            var a = new SKPoint((float)callout.A.X * size.Width, (float)callout.A.Y * size.Height);
            var b = new SKPoint((float)callout.B.X * size.Width, (float)callout.B.Y * size.Height);
            var area = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            // The shape grows from 85% of its size to the whole as it enters.
            var grow = 0.85f + 0.15f * (float)Easing.Smoother(look);
            var grown = SKRect.Create(area.MidX - area.Width * grow / 2, area.MidY - area.Height * grow / 2, area.Width * grow, area.Height * grow);
            var color = Drawing.WithOpacity(Drawing.Color(callout.Color), opacity);
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4 * k, StrokeCap = SKStrokeCap.Round, Color = color };
            using var fill = new SKPaint { IsAntialias = true, Color = color };

            switch (callout.Kind)
            {
                case CalloutKind.Box:
                    canvas.DrawRoundRect(grown, 8 * k, 8 * k, stroke);
                    break;
                case CalloutKind.Circle:
                    canvas.DrawOval(grown, stroke);
                    break;
                case CalloutKind.Highlight:
                    fill.Color = Drawing.WithOpacity(Drawing.Color(callout.Color), 0.35 * opacity);
                    canvas.DrawRoundRect(grown, 4 * k, 4 * k, fill);
                    break;
                case CalloutKind.Spotlight:
                    // Everything but the area is dimmed.
                    canvas.Save();
                    using (var hole = new SKRoundRect(grown, 12 * k))
                        canvas.ClipRoundRect(hole, SKClipOperation.Difference, true);
                    using (var dim = new SKPaint { Color = new SKColor(0, 0, 0, (byte)Math.Round(140 * opacity)) })
                        canvas.DrawRect(SKRect.Create(size), dim);
                    canvas.Restore();
                    break;
                case CalloutKind.Arrow:
                    Arrow(canvas, a, b, (float)Easing.Smoother(look), k, stroke);
                    break;
                default:
                    Marker(canvas, callout, a, k * grow, color, opacity);
                    break;
            }
        }
    }

    /// <summary>The callout at rest, cut to what it covers, brought in by its entrance at progress t.</summary>
    private static void Enter(SKCanvas canvas, Callout callout, double t, SKSize size, double pointScale)
    {
        var info = new SKImageInfo(Math.Max(1, (int)size.Width), Math.Max(1, (int)size.Height), SKColorType.Bgra8888, SKAlphaType.Premul);
        using var layer = SKSurface.Create(info);
        if (layer is null) return;
        layer.Canvas.Clear(SKColors.Transparent);
        var settled = callout with { Entrance = Entrance.None, Start = 0, End = 60 };
        Composite(layer.Canvas, [settled], 30, size, pointScale);
        using var whole = layer.Snapshot();
        using var raster = whole.ToRasterImage();
        var bounds = AnimationArt.OpaqueBounds(raster);
        if (bounds.IsEmpty) return;
        using var element = raster.Subset(bounds);
        AnimationArt.Entering(canvas, element, bounds, callout.Entrance, t, size);
    }

    /// <summary>A line from a toward b, drawn out as it enters, with its head at the far end.</summary>
    private static void Arrow(SKCanvas canvas, SKPoint a, SKPoint b, float drawn, float k, SKPaint stroke)
    {
        var end = new SKPoint(a.X + (b.X - a.X) * drawn, a.Y + (b.Y - a.Y) * drawn);
        canvas.DrawLine(a, end, stroke);
        var angle = MathF.Atan2(end.Y - a.Y, end.X - a.X);
        var head = 16 * k;
        foreach (var side in new[] { -0.5f, 0.5f })
            canvas.DrawLine(end, new SKPoint(end.X - head * MathF.Cos(angle + side), end.Y - head * MathF.Sin(angle + side)), stroke);
    }

    /// <summary>A number in a disc, or a note on a pill, anchored at its point.</summary>
    private static void Marker(SKCanvas canvas, Callout callout, SKPoint at, float k, SKColor color, double opacity)
    {
        using var font = new SKFont(Fonts.Typeface(null, 700), 18 * k) { Subpixel = true };
        using var plate = new SKPaint { IsAntialias = true, Color = color };
        using var words = new SKPaint { IsAntialias = true, Color = Drawing.WithOpacity(Drawing.Color(ActionButtonLook.WordsColor(callout.Color)), opacity) };
        if (callout.Kind == CalloutKind.Number)
        {
            canvas.DrawCircle(at, 18 * k, plate);
            canvas.DrawText(callout.Text, at.X, at.Y + font.Size * 0.35f, SKTextAlign.Center, font, words);
            return;
        }
        if (string.IsNullOrWhiteSpace(callout.Text)) return;
        var width = font.MeasureText(callout.Text) + 24 * k;
        var pill = SKRect.Create(at.X, at.Y - 18 * k, width, 36 * k);
        canvas.DrawRoundRect(pill, 18 * k, 18 * k, plate);
        canvas.DrawText(callout.Text, pill.Left + 12 * k, pill.MidY + font.Size * 0.35f, font, words);
    }
}
