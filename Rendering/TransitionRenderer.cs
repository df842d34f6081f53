using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Blends the picture leaving with the picture arriving, as the cut's transition has it.</summary>
public static class TransitionRenderer
{
    /// <summary>Both pictures at the output size; progress runs 0 to 1 and is smoothed here, as
    /// the overlay weights are.</summary>
    public static void Blend(SKCanvas canvas, SKImage from, SKImage to, double progress, CutTransition transition, SKSize size)
    {
        var s = (float)Easing.Smoother(progress);
        var frame = SKRect.Create(size);
        switch (transition)
        {
            case CutTransition.None:
                canvas.DrawImage(s < 0.5f ? from : to, frame, Drawing.Linear);
                break;
            case CutTransition.Slide:
                // The arriving picture pushes the leaving one out to the left.
                canvas.DrawImage(from, frame with { Left = -s * size.Width, Right = (1 - s) * size.Width }, Drawing.Linear);
                canvas.DrawImage(to, frame with { Left = (1 - s) * size.Width, Right = (2 - s) * size.Width }, Drawing.Linear);
                break;
            case CutTransition.Zoom:
                // The leaving picture grows as it fades; the arriving one settles from slightly small.
                Scaled(canvas, from, frame, 1 + 0.12f * s, 1);
                Scaled(canvas, to, frame, 0.94f + 0.06f * s, s);
                break;
            default:
                canvas.DrawImage(from, frame, Drawing.Linear);
                using (var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * s)) })
                    canvas.DrawImage(to, frame, Drawing.Linear, paint);
                break;
        }
    }

    private static void Scaled(SKCanvas canvas, SKImage image, SKRect frame, float scale, float opacity)
    {
        canvas.Save();
        canvas.Scale(scale, scale, frame.MidX, frame.MidY);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1))) };
        canvas.DrawImage(image, frame, Drawing.Linear, paint);
        canvas.Restore();
    }
}
