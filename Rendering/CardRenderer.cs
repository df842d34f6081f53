using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>The intro and outro cards: the title rising in, the subtitle after it, the action on a
/// frosted pill of the backdrop, and the logo above.</summary>
public static class CardRenderer
{
    /// <summary>The card at <paramref name="at"/> seconds into it, over a backdrop already drawn;
    /// <paramref name="background"/> draws that backdrop again, for the frosted pill.</summary>
    public static void Draw(SKCanvas canvas, TitleCardContent card, double at, ProjectStyle style, SKSize size,
        SKImage? logo, string? wallpaper, Action<SKCanvas> background)
    {
        var ink = Drawing.Color(CardLook.TextColor(style, wallpaper is null ? null : Wallpaper.Brightness(wallpaper)));
        var unit = Math.Min(size.Width, size.Height);
        var title = Rising(at, CardLook.TitleDelay);
        var subtitle = Rising(at, CardLook.SubtitleDelay);

        using var titleFont = new SKFont(Fonts.Typeface(style.FontFamily, 700), unit * 0.085f) { Subpixel = true };
        using var subFont = new SKFont(Fonts.Typeface(style.FontFamily, 400), unit * 0.04f) { Subpixel = true };
        var middle = size.Height / 2;
        Line(canvas, card.Title, titleFont, size.Width / 2, middle + (float)(1 - title) * unit * 0.04f, ink, title);
        Line(canvas, card.Subtitle, subFont, size.Width / 2, middle + unit * 0.08f + (float)(1 - subtitle) * unit * 0.04f, ink, subtitle);

        if (!string.IsNullOrWhiteSpace(card.Action))
        {
            using var actionFont = new SKFont(Fonts.Typeface(style.FontFamily, 600), unit * 0.035f) { Subpixel = true };
            var width = actionFont.MeasureText(card.Action) + unit * 0.08f;
            var pill = SKRect.Create(size.Width / 2 - width / 2, middle + unit * 0.14f, width, unit * 0.075f);
            var radius = pill.Height / 2;
            canvas.Save();
            using (var round = new SKRoundRect(pill, radius))
                canvas.ClipRoundRect(round, SKClipOperation.Intersect, true);
            using (var frost = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(unit * 0.02f, unit * 0.02f) })
            {
                canvas.SaveLayer(frost);
                background(canvas);
                canvas.Restore();
            }
            using (var tint = new SKPaint { Color = Drawing.WithOpacity(Drawing.Color(card.ActionColor), 0.85 * subtitle) })
                canvas.DrawRect(pill, tint);
            canvas.Restore();
            var label = CalloutWords(card.ActionColor);
            Line(canvas, card.Action, actionFont, pill.MidX, pill.MidY + actionFont.Size * 0.35f, label, subtitle);
        }

        if (logo is not null && logo.Height > 0)
        {
            var h = unit * 0.09f;
            var w = logo.Width * h / logo.Height;
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * title)) };
            canvas.DrawImage(logo, SKRect.Create(size.Width / 2 - w / 2, middle - unit * 0.24f, w, h), Drawing.Smooth, paint);
        }
    }

    /// <summary>0 before the delay, rising smoothly to 1 over <see cref="CardLook.Rise"/> seconds.</summary>
    private static double Rising(double at, double delay) => Easing.Smoother(Math.Clamp((at - delay) / CardLook.Rise, 0, 1));

    private static SKColor CalloutWords(RGBA color) => Drawing.Color(ActionButtonLook.WordsColor(color));

    private static void Line(SKCanvas canvas, string text, SKFont font, float centre, float baseline, SKColor color, double opacity)
    {
        if (string.IsNullOrWhiteSpace(text) || opacity <= 0.004) return;
        using var paint = new SKPaint { IsAntialias = true, Color = Drawing.WithOpacity(color, opacity) };
        canvas.DrawText(text, centre, baseline, SKTextAlign.Center, font, paint);
    }
}
