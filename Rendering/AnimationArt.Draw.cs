using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

public static partial class AnimationArt
{
    /// <summary>
    /// The sprites in order, back to front, each with the picture where it shows it and its own
    /// opacity; <paramref name="unit"/> scales shadows and strokes to the frame.
    /// </summary>
    private static void Draw(SKCanvas canvas, IReadOnlyList<Sprite> sprites, SKImage picture, double unit)
    {
        var k = (float)unit;
        foreach (var sprite in sprites)
        {
            if (sprite.Opacity <= 0.004) continue;
            var box = Rect(sprite.Box);
            switch (sprite.Kind)
            {
                case SpriteKind.Picture:
                case SpriteKind.Tile:
                    Picture(canvas, sprite, box, picture, sprite.Opacity, k);
                    break;
                case SpriteKind.Photo:
                    Photo(canvas, sprite, box, picture, sprite.Opacity, k);
                    break;
                case SpriteKind.Hologram:
                    Hologram(canvas, sprite, box, picture, sprite.Opacity);
                    break;
                case SpriteKind.Beam:
                    Beam(canvas, sprite, sprite.Opacity);
                    break;
                case SpriteKind.Back:
                    // The card's back, seen while it turns.
                    using (var back = new SKPaint { IsAntialias = true, Color = BackEdge.WithAlpha(Alpha(sprite.Opacity)) })
                        canvas.DrawRoundRect(box, (float)sprite.Radius, (float)sprite.Radius, back);
                    break;
                case SpriteKind.Flash:
                    using (var flash = new SKPaint { Color = SKColors.White.WithAlpha(Alpha(sprite.Opacity)) })
                        canvas.DrawRect(box, flash);
                    break;
                case SpriteKind.Shade:
                    using (var shade = new SKPaint { Color = DarkColor.WithAlpha(Alpha(sprite.Opacity)) })
                        canvas.DrawRect(box, shade);
                    break;
                case SpriteKind.Iris:
                    // Dark everywhere but the round opening.
                    canvas.Save();
                    using (var opening = new SKPath())
                    {
                        opening.AddOval(box);
                        canvas.ClipPath(opening, SKClipOperation.Difference, true);
                    }
                    using (var iris = new SKPaint { Color = DarkColor.WithAlpha(Alpha(sprite.Opacity)) })
                        canvas.DrawPaint(iris);
                    canvas.Restore();
                    break;
                case SpriteKind.Ring:
                    using (var ring = new SKPaint
                    {
                        IsAntialias = true, Style = SKPaintStyle.Stroke,
                        StrokeWidth = (float)Math.Max(sprite.Thickness, 2 * k), Color = RingColor.WithAlpha(Alpha(sprite.Opacity)),
                    })
                        canvas.DrawOval(box, ring);
                    break;
            }
        }
    }
}
