using TorveTra.Core;
using SkiaSharp;
using System.Collections.Concurrent;

namespace TorveTra.Rendering;

/// <summary>
/// Text clips drawn as the style sets them: bare text, or text on a rounded panel in the clip's
/// colour. A drawn block is kept as an image, so a clip that stands still costs one draw a frame.
/// </summary>
public static class TextRenderer
{
    /// <summary>What a caller adds to a clip's own look: an outline instead of a panel, the
    /// family, and a range of the text marked in the highlight colour.</summary>
    public sealed record Extra
    {
        public bool Outlined { get; init; }
        public string? FontFamily { get; init; }
        public RGBA HighlightColor { get; init; }
        public (int Begin, int End)? Highlight { get; init; }
    }

    /// <summary>A block of text on its image; <see cref="Block"/> is where the block sits in it.</summary>
    public sealed record Drawn(SKImage Image, SKRect Block);

    /// <summary>Canvas colours are fractions; Skia wants bytes.</summary>
    public static SKColor Color(RGBA c) => new(Byte(c.Red), Byte(c.Green), Byte(c.Blue), Byte(c.Alpha));

    private static byte Byte(double value) => (byte)Math.Round(255 * Math.Clamp(value, 0, 1));

    /// <summary>The clip's block at rest. With a caret, only the text before it shows, while the
    /// block keeps the size of the whole text. Null for a clip with nothing to draw.</summary>
    public static Drawn? Get(TextOverlay overlay, SKSize size, int? caret = null, Extra? extra = null)
    {
        if (string.IsNullOrWhiteSpace(overlay.Text) || size.Width < 1 || size.Height < 1) return null;
        extra ??= new Extra();
        var key = (overlay with { Start = 0, End = 0 }, (int)size.Width, (int)size.Height, caret, extra);
        if (s_drawn.TryGetValue(key, out var kept)) return kept;
        if (s_drawn.Count > 64) s_drawn.Clear();
        return s_drawn.GetOrAdd(key, _ => Draw(overlay, size, caret, extra));
    }

    /// <summary>The clip where its placement puts it, as its appearance at this moment has it.</summary>
    public static void Composite(SKCanvas canvas, TextOverlay overlay, TextAppearance appearance, SKSize size, string? fontFamily)
    {
        if (appearance.Opacity <= 0.004) return;
        int? caret = appearance.Reveal < 0.999 ? (int)Math.Floor(appearance.Reveal * overlay.Text.Length) : null;
        if (Get(overlay, size, caret, new Extra { FontFamily = fontFamily }) is not { } drawn) return;

        var place = Drawing.Down(TextPlacement.Placement(
            new SizeD(drawn.Block.Width, drawn.Block.Height), overlay, new SizeD(size.Width, size.Height)), size.Height);
        // Offset is a share of the block's height, upward; Shift a share of its width.
        place.Offset((float)(appearance.Shift * place.Width), (float)(-appearance.Offset * place.Height));

        canvas.Save();
        canvas.Translate(place.MidX, place.MidY);
        canvas.Scale((float)appearance.Scale);
        canvas.Translate(-place.MidX, -place.MidY);
        // Sweep reads the block in from its leading edge.
        if (appearance.Sweep < 0.999)
            canvas.ClipRect(SKRect.Create(place.Left, place.Top, place.Width * (float)Math.Max(appearance.Sweep, 0), place.Height));

        var blur = (float)(appearance.Blur * Math.Min(size.Width, size.Height));
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha(Byte(appearance.Opacity)),
            ImageFilter = blur > 0.3f ? SKImageFilter.CreateBlur(blur, blur) : null,
        };
        canvas.DrawImage(drawn.Image, place.Left - drawn.Block.Left, place.Top - drawn.Block.Top, Drawing.Linear, paint);
        canvas.Restore();
    }

    /// <summary>Letter height as a share of the frame's shorter side, by style.</summary>
    private static double Height(TextStyle style) => style switch
    {
        TextStyle.Title => 0.075,
        TextStyle.Subtitle => 0.045,
        TextStyle.LowerThird => 0.04,
        _ => 0.032,
    };

    private static Drawn Draw(TextOverlay overlay, SKSize size, int? caret, Extra extra)
    {
        var panel = overlay.Style.HasPanel() && !extra.Outlined;
        var bold = overlay.Style is TextStyle.Title or TextStyle.LowerThird || extra.Outlined;
        var height = (float)(Height(overlay.Style) * overlay.Size * Math.Min(size.Width, size.Height));
        using var font = new SKFont(Fonts.Typeface(extra.FontFamily, bold ? 700 : 500), height) { Subpixel = true };
        // A lower third's lines after the name show smaller and not bold.
        var second = overlay.Style == TextStyle.LowerThird ? height * 0.7f : height;
        using var small = new SKFont(Fonts.Typeface(extra.FontFamily, 500), second) { Subpixel = true };
        var lines = overlay.Text.Split('\n');
        SKFont FontOf(int i) => i > 0 && overlay.Style == TextStyle.LowerThird ? small : font;
        float SizeOf(int i) => i > 0 ? second : height;
        var widths = lines.Select((l, i) => FontOf(i).MeasureText(l)).ToArray();
        var pad = panel ? height * 0.55f : height * 0.2f;
        var block = SKRect.Create(0, 0, widths.Max() + 2 * pad, lines.Select((_, i) => SizeOf(i) * 1.25f).Sum() + 2 * pad * 0.7f);
        // Room for the outline and the panel's soft edge.
        var margin = MathF.Ceiling(height * 0.15f) + 2;
        block.Offset(margin, margin);

        var info = new SKImageInfo((int)MathF.Ceiling(block.Right + margin), (int)MathF.Ceiling(block.Bottom + margin),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        var ink = panel ? (overlay.Color.Luminance > 0.6 ? new RGBA(0.08, 0.08, 0.08, 1) : new RGBA(1, 1, 1, 1)) : overlay.Color;
        if (panel)
        {
            using var plate = new SKPaint { IsAntialias = true, Color = Color(overlay.Color) };
            canvas.DrawRoundRect(block, height * 0.35f, height * 0.35f, plate);
        }

        using var fill = new SKPaint { IsAntialias = true, Color = Color(ink) };
        using var mark = new SKPaint { IsAntialias = true, Color = Color(extra.HighlightColor) };
        using var outline = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = height * 0.16f, Color = new SKColor(0, 0, 0, 220),
        };

        var start = 0;
        var top = block.Top + pad * 0.7f;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var lineFont = FontOf(i);
            var x = overlay.Horizontal switch
            {
                Horizontal.Leading => block.Left + pad,
                Horizontal.Center => block.MidX - widths[i] / 2,
                _ => block.Right - pad - widths[i],
            };
            var baseline = top + SizeOf(i);
            top += SizeOf(i) * 1.25f;
            // The line in runs: before the highlight, the highlight, after it; each cut at the caret.
            var cuts = new List<int> { 0, line.Length };
            if (extra.Highlight is { } h)
                cuts.AddRange(new[] { h.Begin - start, h.End - start }.Where(c => c > 0 && c < line.Length));
            if (caret is { } c0 && c0 - start > 0 && c0 - start < line.Length) cuts.Add(c0 - start);
            cuts = cuts.Distinct().Order().ToList();
            for (var r = 0; r + 1 < cuts.Count; r++)
            {
                int from = cuts[r], to = cuts[r + 1];
                if (caret is { } c && start + from >= c) break;
                var run = line[from..to];
                var at = x + lineFont.MeasureText(line[..from]);
                var marked = extra.Highlight is { } hl && start + from >= hl.Begin && start + to <= hl.End;
                if (extra.Outlined) canvas.DrawText(run, at, baseline, lineFont, outline);
                canvas.DrawText(run, at, baseline, lineFont, marked ? mark : fill);
            }
            start += line.Length + 1;
        }
        return new Drawn(surface.Snapshot(), block);
    }

    private static readonly ConcurrentDictionary<(TextOverlay, int, int, int?, Extra), Drawn> s_drawn = new();
}
