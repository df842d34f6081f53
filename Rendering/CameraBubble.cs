using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Burns the talking-head floater onto a rendered frame.</summary>
public static class CameraBubble
{
    /// <summary>
    /// Draws the camera into the target rectangle, cropped to fill it, with an optional
    /// backing plate and shadow.
    /// </summary>
    /// <param name="presence">0 away, 1 in view. Shrinks what fades as well as what moves.</param>
    /// <param name="radius">Drawn roundness, when it is not simply the style's own.</param>
    /// <param name="chrome">How far the backing plate and shadow are drawn. They belong to the insert, so they fade away with it.</param>
    public static void Composite(SKCanvas canvas, SKImage camera, ProjectStyle style, SKRect target, double presence = 1, float? radius = null, double chrome = 1)
    {
        if (presence < 0.999)
        {
            // Shrinks about its own middle, so that entering the frame is not also a step.
            float keep = (float)(1 - 0.25 * (1 - presence));
            target.Inflate(-target.Width * (1 - keep) / 2, -target.Height * (1 - keep) / 2);
        }
        if (camera.Width <= 0 || camera.Height <= 0 || target.Width <= 1) return;

        // The camera image is cropped to the middle so that it fills the target's aspect.
        float ratio = target.Width / target.Height;
        var source = SKRect.Create(camera.Width, camera.Height);
        if ((float)camera.Width / camera.Height > ratio)
        {
            float width = camera.Height * ratio;
            source = SKRect.Create((camera.Width - width) / 2, 0, width, camera.Height);
        }
        else
        {
            float height = camera.Width / (float)ratio;
            source = SKRect.Create(0, (camera.Height - height) / 2, camera.Width, height);
        }

        float round = style.CameraShape switch
        {
            CameraShape.Circle => target.Height / 2,
            CameraShape.Square => target.Height * 0.2f,
            _ => target.Height * 0.12f,
        };
        float corner = radius ?? round;
        corner = Math.Min(corner, Math.Min(target.Width, target.Height) / 2);

        // The backing plate reaches past the edge of the camera by a band that grows with
        // the bubble.
        float edge = Math.Max(2, Math.Min(target.Height, target.Width) * 0.012f) * (float)chrome;

        // A layer, so that the whole of it fades and not merely this bitmap.
        using var layer = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(presence, 0, 1))) };
        canvas.SaveLayer(layer);

        if (chrome > 0.01)
        {
            var plate = target;
            plate.Inflate(edge, edge);
            Drawing.Shadow(canvas, plate, corner + edge, 0.55 * chrome, Math.Min(target.Height, target.Width) * 0.09f, 0.12f);
            using var back = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha((byte)Math.Round(0.9 * 255 * chrome)) };
            canvas.DrawRoundRect(plate, corner + edge, corner + edge, back);
        }

        canvas.Save();
        using (var clip = new SKRoundRect(target, corner))
            canvas.ClipRoundRect(clip, SKClipOperation.Intersect, antialias: true);
        if (style.CameraMirror)
        {
            // About the middle of the floater.
            canvas.Translate(target.MidX, 0);
            canvas.Scale(-1, 1);
            canvas.Translate(-target.MidX, 0);
        }
        canvas.DrawImage(camera, source, target, Drawing.Smooth);
        canvas.Restore();

        canvas.Restore();
    }
}
