/*
 * Draws the layers of entrance and transition animations onto a Skia canvas. Transition and
 * Entering ask the Core frame tables for the sprites at a given progress. They pass those sprites
 * to Draw, together with the image to show and a unit taken from the frame size. The private
 * painters below each draw one kind of sprite (framed picture, photo, hologram or beam). They
 * share Shadow, SourceRect and Alpha for blurred shadows, fractional source cut-outs and opacity
 * bytes.
 */
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// Gestaltung der Animations-Ebenen – die Animationen (Anlauf
/// <c>Entering</c>, Übergang <c>Transition</c>) sind ihre Kurven in
/// <c>TorveTra.Core.TransitionFrames</c> / <c>EntranceFrames</c>.
/// Hier werden die Ebenen gezeichnet.
/// </summary>
public static partial class AnimationArt
{
    // Farben der Ebenen-Formen.
    private static readonly SKColor DarkColor = new(10, 10, 14);
    private static readonly SKColor RingColor = new(90, 150, 255);
    private static readonly SKColor BackEdge = new(220, 225, 235);

    /// <summary>
    /// Übergang zwischen zwei Aufnahmen: das Ziel liegt unten, das alte Bild wird
    /// nach den Ebenen aus <c>TransitionFrames</c> darüber gezeichnet.
    /// </summary>
    public static void Transition(SKCanvas canvas, SKImage from, SKImage to, double progress,
        CaptureAnimation animation, SKSize size)
    {
        // The target image is drawn first at full size, so it shows wherever the old image, drawn
        // over it as sprites, has moved away or faded.
        canvas.DrawImage(to, 0, 0, null);
        Draw(canvas, TransitionFrames.At(animation, size.Width, size.Height, progress), from,
            CaptureAnimations.Unit(size.Width, size.Height));
    }

    /// <summary>
    /// Auftritt eines Elements auf seine Endposition; <paramref name="fade"/> blendet
    /// alle Ebenen zusätzlich aus.
    /// </summary>
    public static void Entering(SKCanvas canvas, SKImage element, SKRect final, Entrance entrance,
        double t, SKSize frame, double fade = 1)
    {
        // The final rectangle becomes the AnimBox that EntranceFrames animates toward; t picks the
        // point within the entrance.
        var target = new AnimBox(final.Left, final.Top, final.Width, final.Height);
        var sprites = EntranceFrames.At(entrance, target, frame.Width, frame.Height, t);
        // Only a real fade rebuilds the list with each sprite's Fading copy; at full fade the
        // sprites from EntranceFrames are used as they are, with no extra pass.
        if (fade < 0.9999)
            sprites = sprites.Select(s => s.Fading(fade)).ToList();
        Draw(canvas, sprites, element, CaptureAnimations.Unit(frame.Width, frame.Height));
    }

    /// <summary>
    /// Kleinstes Rechteck um alle nicht durchsichtigen Pixel (Alpha ab 4);
    /// leer, wenn das Bild keine Pixel liefert oder ganz durchsichtig ist.
    /// </summary>
    public static SKRectI OpaqueBounds(SKImage image)
    {
        // PeekPixels only gives direct access to raster pixels; with no pixmap the bounds are
        // returned empty rather than guessed.
        using var pixmap = image.PeekPixels();
        if (pixmap is null)
            return SKRectI.Empty;
        int width = image.Width, height = image.Height;
        // Left and top start past the far edge and right and bottom at -1, so the first opaque
        // pixel sets all four; right still at -1 at the end means nothing opaque was found.
        int left = width, top = height, right = -1, bottom = -1;
        var pixels = pixmap.GetPixelSpan<uint>();
        // Rows may be padded, so the row start comes from RowBytes in 32-bit units rather than
        // from the width.
        var stride = pixmap.RowBytes / 4;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                // The top byte of each 32-bit pixel is read as alpha; values 0 to 3 count as
                // transparent.
                if (pixels[row + x] >> 24 < 4)
                    continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                // Rows are visited top-down, so the latest row with a hit is the bottom one.
                bottom = y;
            }
        }
        // Right and bottom are exclusive: a single opaque pixel at (3, 5) yields the rectangle
        // from 3,5 to 4,6.
        return right < 0 ? SKRectI.Empty : new SKRectI(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// Eine Bild-Ebene: Schatten und Rahmen liegen darunter, der Reveal über
    /// <see cref="Sprite.ClipBottom"/> schneidet unten ab. Mit <c>Darkens</c> wird
    /// das Bild abgedunkelt statt durchsichtig.
    /// </summary>
    private static void Picture(SKCanvas canvas, Sprite sprite, SKRect box,
        SKImage picture, double opacity, float k)
    {
        // A reveal edge at or above the box top leaves nothing visible, so the sprite is skipped.
        // Otherwise everything below the edge is cut off with a clip rectangle far larger than any
        // frame.
        if (sprite.ClipBottom is { } clipBottom)
        {
            if (clipBottom <= box.Top)
                return;
            canvas.ClipRect(new SKRect(-100_000, -100_000, 100_000, (float)clipBottom),
                SKClipOperation.Intersect);
        }
        // Padding shrinks the picture rectangle on all four sides inside the box; a frame, when
        // present, fills the full box around it.
        var radius = (float)sprite.Radius;
        var rect = new SKRect(
            box.Left + (float)sprite.Padding, box.Top + (float)sprite.Padding,
            box.Right - (float)sprite.Padding, box.Bottom - (float)sprite.Padding);
        if (sprite.Shadow > 0)
        {
            // Blur strength grows with Shadow and the scale k: Shadow 0.5 at k 1 gives sigma 11
            // and a downward offset of about 3.7.
            var dropShadow = (float)(6 + 10 * sprite.Shadow) * k;
            // With a frame the shadow follows the frame outline and its 2k larger corner radius,
            // otherwise the padded picture rectangle.
            var shape = sprite.Frame > 0 ? box : rect;
            var shapeRadius = sprite.Frame > 0 ? radius + 2 * k : radius;
            Shadow(canvas, shape, shapeRadius,
                0.27450980392156865 * sprite.Shadow * opacity,
                dropShadow, new SKPoint(0, dropShadow / 3));
        }
        if (sprite.Frame > 0)
        {
            using var frame = new SKPaint { IsAntialias = true,
                Color = SKColors.White.WithAlpha(Alpha(sprite.Frame * opacity)) };
            canvas.DrawRoundRect(box, radius + 2 * k, radius + 2 * k, frame);
        }
        // Padding can leave no room for the picture; shadow and frame are still drawn, and only
        // the picture is skipped.
        if (rect.Width <= 0 || rect.Height <= 0)
            return;

        // The rounded-corner clip is undone by RestoreToCount after drawing.
        var save = canvas.Save();
        if (radius > 0.01f)
            using (var round = new SKRoundRect(rect, radius))
                canvas.ClipRoundRect(round, antialias: true);
        else
            canvas.ClipRect(rect);
        // With Darkens, the matrix multiplies all four channels by the opacity and the paint alpha
        // stays 255, so opacity 0.5 halves each channel. Without Darkens, the opacity goes into
        // the paint alpha instead.
        var op = (float)opacity;
        using var paint = new SKPaint
        {
            ColorFilter = sprite.Darkens && op < 0.999f
                ? SKColorFilter.CreateColorMatrix(
                    [op, 0, 0, 0, 0, 0, op, 0, 0, 0, 0, 0, op, 0, 0, 0, 0, 0, op, 0])
                : null,
            Color = SKColors.White.WithAlpha(sprite.Darkens ? (byte)255 : Alpha(opacity))
        };
        // The sprite's Source picks the fraction of the picture that is shown, stretched into the
        // padded rectangle.
        canvas.DrawImage(picture, SourceRect(picture, sprite.Source), rect, Drawing.Smooth, paint);
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// Hochgeladenes Foto im Bilderrahmen: weißer Rahmen mit Schatten, das Bild
    /// im Innenbereich zugeschnitten.
    /// </summary>
    private static void Photo(SKCanvas canvas, Sprite sprite, SKRect box,
        SKImage picture, double opacity, float k)
    {
        var radius = (float)sprite.Radius;
        if (sprite.Shadow > 0)
        {
            // Ohne Rahmen wirft der Innenbereich den Schatten.
            var shape = sprite.Frame > 0.01 ? box : InnerRect(sprite, box, k);
            // Frame values up to 0.01 count as no frame, and the shadow then takes the inner
            // rounding from PhotoInnerRadius; it is shifted right by 4k and down by 10k.
            Shadow(canvas, shape, sprite.Frame > 0.01 ? radius : (float)sprite.PhotoInnerRadius(k),
                0.35 * sprite.Shadow * opacity, 10 * k, new SKPoint(4 * k, 10 * k));
        }
        // The layer applies the opacity once to frame and picture together, so the white frame
        // does not show through a half-transparent photo; inside the layer the frame alpha comes
        // from Sprite.Frame alone.
        using var layer = new SKPaint
        { Color = SKColors.White.WithAlpha(Alpha(opacity)) };
        canvas.SaveLayer(layer);
        using (var frame = new SKPaint { IsAntialias = true,
            Color = SKColors.White.WithAlpha(Alpha(sprite.Frame)) })
            canvas.DrawRoundRect(box, radius, radius, frame);

        var inner = InnerRect(sprite, box, k);
        var innerRadius = (float)sprite.PhotoInnerRadius(k);
        // This clip lives inside the layer and ends with the Restore below, which also composites
        // the layer onto the canvas.
        if (innerRadius > 0.01f)
            using (var round = new SKRoundRect(inner, innerRadius))
                canvas.ClipRoundRect(round, antialias: true);
        else
            canvas.ClipRect(inner);
        canvas.DrawImage(picture, SourceRect(picture, sprite.Source), inner, Drawing.Smooth,
            null);
        canvas.Restore();
    }

    /// <summary>
    /// Der Innenbereich im Bild-Maß, etwas kleiner als der Rahmen – so sitzt das
    /// Bild im Rahmen. Photo und Schatten rechnen ihn gleich.
    /// </summary>
    private static SKRect InnerRect(Sprite sprite, SKRect box, float k)
    {
        // PhotoInner gives the inner area relative to the box's top-left corner; it is moved into
        // canvas coordinates here.
        var inner = sprite.PhotoInner(k);
        return SKRect.Create(box.Left + (float)inner.X, box.Top + (float)inner.Y,
            (float)inner.Width, (float)inner.Height);
    }

    /// <summary>
    /// Hologramm-Ebene: das Foto getönt in 18 Zeilen, jede um ihren Versatz aus
    /// <c>Offsets</c> verschoben, darüber Scan-Linien. Sichtbar erst ab
    /// <c>VisibleFrom</c>.
    /// </summary>
    private static void Hologram(SKCanvas canvas, Sprite sprite, SKRect box,
        SKImage picture, double opacity)
    {
        // Everything above VisibleFrom stays hidden; when that edge lies at or below the box
        // bottom, the sprite draws nothing.
        var from = sprite.VisibleFrom is { } visibleFrom
            ? Math.Max(box.Top, (float)visibleFrom) : box.Top;
        if (from >= box.Bottom)
            return;
        canvas.ClipRect(new SKRect(box.Left, from, box.Right, box.Bottom), SKClipOperation.Intersect);

        // Each row weights red, green and blue in the same ratio as the third row's 0.299, 0.587
        // and 0.114. Every output channel is therefore a scaled brightness and the photo turns
        // into one hue, while alpha passes through unchanged.
        using var tint = SKColorFilter.CreateColorMatrix(
        [
            0.07035294f, 0.13811766f, 0.02682353f, 0, 0,
            0.25796077f, 0.50643134f, 0.09835294f, 0, 0,
            0.299f, 0.587f, 0.114f, 0, 0,
            0, 0, 0, 1, 0
        ]);

        // The bands and the cleared scan lines go into one layer bounded by the box, which is then
        // composited with a fixed share of the opacity.
        using var layer = new SKPaint
        { Color = SKColors.White.WithAlpha(Alpha(0.8235294117647058 * opacity)) };
        canvas.SaveLayer(box, layer);
        // The box is cut into 18 equal bands; band n shows the n-th eighteenth of the source
        // picture.
        var rowH = box.Height / 18;
        using (var fx = new SKPaint { ColorFilter = tint })
            for (var row = 0; row < 18; row++)
            {
                // Missing offsets count as zero, so a shorter Offsets list leaves the lower bands
                // unshifted.
                var offset = row < sprite.Offsets.Count ? (float)sprite.Offsets[row] : 0f;
                var dest = SKRect.Create(box.Left, box.Top + row * rowH, box.Width, rowH);
                // Each band clips to its own strip, so its shifted slice cannot spill into
                // neighbouring bands.
                canvas.Save();
                canvas.ClipRect(dest, SKClipOperation.Intersect);
                var source = SourceRect(picture,
                    new AnimBox(0, row / 18.0, 1, 1.0 / 18));
                canvas.DrawImage(picture, source,
                    SKRect.Create(dest.Left + offset, dest.Top, dest.Width, dest.Height),
                    Drawing.Smooth, fx);
                canvas.Restore();
            }
        // Scan-Linien als Lücken: Clear löscht die Streifen in der Ebene, der
        // Hintergrund scheint durch.
        var lineH = (float)(box.Height / Math.Max(1, sprite.Lines));
        using (var clear = new SKPaint { BlendMode = SKBlendMode.Clear })
            for (float y = box.Top; y < box.Bottom; y += lineH)
                canvas.DrawRect(new SKRect(box.Left, y + lineH / 3f, box.Right,
                    Math.Min(box.Bottom, y + lineH)), clear);
        canvas.Restore();
    }

    /// <summary>
    /// Beam-Ebene: Diagonale links oben → rechts unten, ein dezenter Glow und der
    /// kräftige Kern darüber.
    /// </summary>
    private static void Beam(SKCanvas canvas, Sprite sprite, double opacity)
    {
        // The line runs from the top-left to the bottom-right corner of the sprite box, in canvas
        // units.
        var from = new SKPoint((float)sprite.Box.X, (float)sprite.Box.Y);
        var to = new SKPoint((float)(sprite.Box.X + sprite.Box.Width), (float)(sprite.Box.Y + sprite.Box.Height));
        var color = new SKColor(sprite.Color.R, sprite.Color.G, sprite.Color.B, Alpha(opacity));
        // Glow and core share width and colour; only the blur makes the glow spread, and the core
        // drawn after it stays sharp on top. The blur sigma is kept at 0.1 or more.
        using (var glow = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)sprite.Thickness, Color = color,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)Math.Max(sprite.Blur, 0.1)) })
            canvas.DrawLine(from, to, glow);
        using var core = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)sprite.Thickness, Color = color };
        canvas.DrawLine(from, to, core);
    }

    /// <summary>Weicher Schatten hinter einer Form, um <paramref name="offset"/> versetzt.</summary>
    private static void Shadow(SKCanvas canvas, SKRect shape, float radius, double alpha,
        float sigma, SKPoint offset)
    {
        // Near-invisible shadows are skipped, so no blur is set up for them.
        if (alpha <= 0.001)
            return;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, Alpha(alpha)),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma)
        };
        // The shape is offset on a copy, and the blur mask softens its edges around that shifted
        // outline.
        var copy = shape;
        copy.Offset(offset);
        canvas.DrawRoundRect(copy, radius, radius, paint);
    }

    /// <summary>
    /// Bildausschnitt in Pixeln; die Quelle liegt anteilig im Bild.
    /// </summary>
    private static SKRect SourceRect(SKImage picture, AnimBox source)
    {
        // Fractions are multiplied by the pixel size: source (0, 0.5, 1, 0.25) on an 800 by 600
        // picture gives x 0, y 300, width 800, height 150.
        return SKRect.Create(
            (float)(source.X * picture.Width), (float)(source.Y * picture.Height),
            (float)(source.Width * picture.Width), (float)(source.Height * picture.Height));
    }

    /// <summary>
    /// Clamping to 0 to 1 before scaling keeps out-of-range opacity from wrapping the byte; 0.5
    /// gives 128.
    /// </summary>
    private static byte Alpha(double value) => (byte)Math.Round(255 * Math.Clamp(value, 0, 1));

    private static SKRect Rect(AnimBox box)
        => SKRect.Create((float)box.X, (float)box.Y, (float)box.Width, (float)box.Height);
}
