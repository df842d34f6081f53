// Stand-in for the settings kit that the settings pages are built on: its accent, its light and
// dark palettes, the resources they become, and the rounded focus ring.
namespace BelsaRel.SettingsKit;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>The accent colour in its light-theme and dark-theme forms.</summary>
public sealed record SettingsAccent(Color Light, Color Dark)
{
    public static SettingsAccent BelsaRelBlue { get; } = new(Color.FromRgb(0x0A, 0x6C, 0xF0), Color.FromRgb(0x4C, 0x9C, 0xFF));
}

/// <summary>The kit's colours, looked up by keys such as <c>BelsaRelSettings.Text</c>.</summary>
public static class SettingsColors
{
    const string Prefix = "BelsaRelSettings.";

    /// <summary>Every colour of one theme, keyed by its resource key.</summary>
    public static IReadOnlyDictionary<string, Color> Palette(bool dark, SettingsAccent accent)
    {
        var a = dark ? accent.Dark : accent.Light;
        var colors = dark
            ? new Dictionary<string, uint>
            {
                ["Background"] = 0xFF1F1F22, ["Sidebar"] = 0xFF19191B, ["Surface"] = 0xFF2A2A2E,
                ["Surface2"] = 0xFF34343A, ["Border"] = 0xFF3E3E44, ["Text"] = 0xFFF2F2F4, ["Text2"] = 0xFFA3A3AB,
            }
            : new Dictionary<string, uint>
            {
                ["Background"] = 0xFFF5F5F7, ["Sidebar"] = 0xFFEBEBEE, ["Surface"] = 0xFFFFFFFF,
                ["Surface2"] = 0xFFEFEFF2, ["Border"] = 0xFFDCDCE1, ["Text"] = 0xFF1C1C1E, ["Text2"] = 0xFF6B6B72,
            };
        var palette = colors.ToDictionary(p => Prefix + p.Key, p => Color.FromUInt32(p.Value));
        palette[Prefix + "Accent"] = a;
        palette[Prefix + "AccentText"] = Colors.White;
        palette[Prefix + "SelectedRow"] = Color.FromArgb(dark ? (byte)0x55 : (byte)0x33, a.R, a.G, a.B);
        palette[Prefix + "Focus"] = a;
        return palette;
    }

    /// <summary>Keeps <paramref name="property"/> on the colour named by <paramref name="key"/>, following theme changes.</summary>
    public static void Bind(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>Brushes for both themes, for a window's merged dictionaries.</summary>
    internal static ResourceDictionary Resources(SettingsAccent accent)
    {
        var resources = new ResourceDictionary();
        foreach (var dark in new[] { false, true })
        {
            var theme = new ResourceDictionary();
            foreach (var (key, color) in Palette(dark, accent))
                theme[key] = new SolidColorBrush(color);
            // Primary buttons use Fluent's accent style, recoloured here.
            var a = dark ? accent.Dark : accent.Light;
            theme["AccentButtonBackground"] = new SolidColorBrush(a);
            theme["AccentButtonBackgroundPointerOver"] = new SolidColorBrush(Shade(a, 0.9));
            theme["AccentButtonBackgroundPressed"] = new SolidColorBrush(Shade(a, 0.8));
            foreach (var key in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed" })
                theme[key] = new SolidColorBrush(Colors.White);
            resources.ThemeDictionaries[dark ? ThemeVariant.Dark : ThemeVariant.Light] = theme;
        }
        return resources;
    }

    static Color Shade(Color c, double f) => Color.FromArgb(c.A, (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
}

/// <summary>The focus ring: rounded to match the control it surrounds.</summary>
public static class SettingsFocus
{
    public static readonly AttachedProperty<double> RadiusProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("Radius", typeof(SettingsFocus));

    public static double GetRadius(Control control) => control.GetValue(RadiusProperty);

    /// <summary>Gives <paramref name="control"/> a focus ring with corners of the given radius.</summary>
    public static void SetRadius(Control control, double radius)
    {
        control.SetValue(RadiusProperty, radius);
        control.FocusAdorner = new FuncTemplate<Control>(() =>
        {
            // The ring lives in the adorner layer, so its colour is read from the control it rings.
            var brush = control.TryFindResource("BelsaRelSettings.Focus", control.ActualThemeVariant, out var found) && found is IBrush b
                ? b
                : Brushes.DodgerBlue;
            return new Border
            {
                BorderThickness = new Thickness(2),
                BorderBrush = brush,
                CornerRadius = new CornerRadius(GetRadius(control) + 3),
                Margin = new Thickness(-3),
            };
        });
    }
}
