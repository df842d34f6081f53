/*
 * Adds a static warning row to Form: a glyph from Icons.Make and wrapping text, both in the
 * warning colour. The text is capped at 250px, so long advisories wrap instead of widening the
 * panel.
 */
using TorveTra.Foundation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

public sealed partial class Form
{
    /// <summary>A warning triangle + wrapping text in the warning color, for advisories in form panels.</summary>
    public static Control Warning(string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(Icons.Make("\uF882", 13, Palette.Warning, true));
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Palette.Warning,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250
        });
        return row;
    }
}
