using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Burns shortcut captions onto a rendered frame, fading and popping them in.</summary>
public static class ShortcutRenderer
{
    /// <summary>The fixed identity of the shortcut overlay.</summary>
    private static readonly Guid s_id = Guid.Parse("5C1D0002-0000-4000-8000-000000000001");

    public static void Composite(SKCanvas canvas, IReadOnlyList<ShortcutPress> presses, double time, ProjectStyle style, SKSize size)
    {
        if (ShortcutLook.Look(presses, time) is not (var press, var opacity, var scale) || opacity <= 0.004) return;

        bool vertical = size.Height > size.Width * 1.2;

        var drawn = TextRenderer.Get(new TextOverlay
        {
            Id = s_id,
            Text = ShortcutLook.Spaced(press.Keys),
            Style = TextStyle.Label,
            Horizontal = Horizontal.Center,
            Vertical = Vertical.Bottom,
            Color = new RGBA(0.07, 0.07, 0.08, 0.82),
            Start = press.Time,
            End = press.Time + 1.2,
            Size = 1.7 * (vertical ? 1.25 : 1),
        }, size);
        if (drawn == null) return;

        // Above any captions that may also be showing, so the two never fight for the same line.
        bool captioned = style.ShowCaptions && style.Captions.Any(c => c.IsVisible(time));
        float margin = (vertical ? 0.24f : 0.07f) * size.Height + (captioned ? 0.11f * Math.Min(size.Width, size.Height) * (vertical ? 1.25f : 1) : 0);
        var rect = SKRect.Create((size.Width - drawn.Block.Width) / 2, size.Height - margin - drawn.Block.Height,
            drawn.Block.Width, drawn.Block.Height);

        // Scaled about the middle of the caption, so that it grows in place.
        canvas.Save();
        canvas.Translate(rect.MidX, rect.MidY);
        canvas.Scale((float)scale);
        canvas.Translate(-rect.MidX, -rect.MidY);

        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity)) };
        canvas.DrawImage(drawn.Image, rect.Left - drawn.Block.Left, rect.Top - drawn.Block.Top, paint);
        canvas.Restore();
    }
}
