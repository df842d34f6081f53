using SkiaSharp;

namespace TorveTra.Projects;

public static partial class SampleProject
{
    /// <summary>
    /// Draws the screencast's application: a board of cards in a window, renamed through the panel
    /// that the Rename button opens, one keystroke at a time.
    /// </summary>
    static void DrawNaming(SKCanvas c, double time)
    {
        c.Clear(SKColor.Parse("#3A4660"));
        using var shadow = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 70), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 18) };
        c.DrawRoundRect(Window, 14, 14, shadow);
        using var body = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#F7F7F5") };
        c.DrawRoundRect(Window, 14, 14, body);
        using var bar = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#ECECEA") };
        c.DrawRect(SKRect.Create(Window.Left, Window.Top + 60, 220, Window.Height - 74), bar);

        // The board's name: untitled until Return is pressed on the typed one.
        var typed = KeyTimes.Count(t => t <= time);
        Text(c, time >= ReturnTime ? Typed : "Untitled board", Window.Left + 24, Window.Top + 46, 24, new SKColor(38, 38, 38), true);
        Button(c, "Rename", SKRect.Create(1070, 113, 84, 34), false);
        Button(c, "Share", SKRect.Create(1166, 113, 94, 34), true);
        foreach (var (item, i) in new[] { "Overview", "Timeline", "Budget", "People" }.Select((item, i) => (item, i)))
        {
            Text(c, item, Window.Left + 24, Window.Top + 100 + i * 36, 15, new SKColor(70, 70, 70), i == 0);
        }

        // Four cards, two of which the pointer selects.
        using var card = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var line = new SKPaint { IsAntialias = true, Color = new SKColor(222, 222, 222) };
        foreach (var rect in new[] { SKRect.Create(400, 250, 240, 150), SKRect.Create(670, 250, 240, 150), SKRect.Create(400, 590, 240, 150), SKRect.Create(940, 590, 240, 150) })
        {
            c.DrawRoundRect(rect, 12, 12, card);
            c.DrawRoundRect(SKRect.Create(rect.Left + 16, rect.Top + 18, rect.Width * 0.6f, 12), 6, 6, line);
            c.DrawRoundRect(SKRect.Create(rect.Left + 16, rect.Top + 42, rect.Width * 0.4f, 10), 5, 5, line);
        }

        // The rename panel, open from the click on Rename until Return.
        if (time >= 1.45 && time < ReturnTime)
        {
            c.DrawRoundRect(NamePanel, 12, 12, shadow);
            c.DrawRoundRect(NamePanel, 12, 12, card);
            Text(c, "Board name", NamePanel.Left + 16, NamePanel.Top + 28, 13, new SKColor(110, 110, 110), false);
            var field = SKRect.Create(NamePanel.Left + 16, NamePanel.Top + 42, NamePanel.Width - 32, 36);
            using var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = SKColor.Parse("#F28522") };
            c.DrawRoundRect(field, 8, 8, edge);
            Text(c, Typed[..typed] + ((int)(time * 2) % 2 == 0 ? "|" : ""), field.Left + 10, field.MidY + 6, 16, new SKColor(38, 38, 38), false);
        }
    }
}
