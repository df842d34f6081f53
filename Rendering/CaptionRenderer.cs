using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Burns caption cues onto a rendered frame.</summary>
public static class CaptionRenderer
{
    public const double Fade = 0.08;

    /// <summary>
    /// Places the caption in the bottom-centre of the canvas. Taller canvases get
    /// a larger margin.
    /// </summary>
    public static void Composite(SKCanvas canvas, IReadOnlyList<CaptionCue> cues, double time, ProjectStyle style, SKSize size)
    {
        var cue = cues.FirstOrDefault(c => c.IsVisible(time));
        if (cue == null) return;

        bool vertical = size.Height > size.Width * 1.2;
        bool outlined = style.CaptionStyle == CaptionStyle.Bold;

        var overlay = new TextOverlay
        {
            Id = cue.Id,
            Text = cue.Text,
            Style = outlined ? TextStyle.Subtitle : TextStyle.Label,
            Horizontal = Horizontal.Center,
            Vertical = Vertical.Bottom,
            Color = outlined ? new RGBA(1, 1, 1, 1) : new RGBA(0.04, 0.04, 0.05, 0.72),
            Start = cue.Start,
            End = cue.End,
            Size = (outlined ? 0.62 : 1.3) * style.CaptionSize * (vertical ? 1.25 : 1),
        };
        var extra = new TextRenderer.Extra { Outlined = outlined, FontFamily = style.FontFamily, HighlightColor = style.CaptionHighlight };

        // Pick out the word that is being spoken now.
        int? caret = null;
        if (style.CaptionStyle != CaptionStyle.Classic)
        {
            var words = cue.TimedWords();
            var ranges = CaptionCue.Ranges(words);
            int? active = CaptionCue.ActiveWord(words, time);
            // Highlighting marks the active word; otherwise the text is revealed up to its end.
            if (style.CaptionStyle == CaptionStyle.Highlight || style.CaptionStyle == CaptionStyle.Bold)
            {
                if (active is int i && i < ranges.Count)
                    extra = extra with { Highlight = ranges[i] };
            }
            else
            {
                caret = (active is int j && j < ranges.Count) ? ranges[j].Item2 : 0;
            }
        }

        var drawn = TextRenderer.Get(overlay, size, caret, extra);
        if (drawn == null) return;

        // Bottom-aligned inside the canvas, so that one line and two lines sit on
        // the same baseline.
        float margin = (vertical ? 0.24f : 0.07f) * size.Height;
        float left = (size.Width - drawn.Block.Width) / 2;
        float top = size.Height - margin - drawn.Block.Height;

        double opacity = Math.Min(1, Math.Min((time - cue.Start) / Fade, (cue.End - time) / Fade));
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1))) };
        canvas.DrawImage(drawn.Image, left - drawn.Block.Left, top - drawn.Block.Top, paint);
    }
}
