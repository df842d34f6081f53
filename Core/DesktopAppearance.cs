/*
 * Decides whether the desktop is dark or light, and which panel text color applies, from
 * settings-portal values and parsed KDE config files. Portal schemes map directly. kdeglobals is
 * read first for its window background color, judged by luma, and then for a scheme name. The
 * panel foreground falls back from the Plasma style's colors to kdeglobals, then to a fixed Breeze
 * color picked by the dark flag. Every method is pure and takes configs that are already loaded.
 */
namespace TorveTra.Core;

/// <summary>What the desktop's color scheme says, and how to read it.</summary>
public static class DesktopAppearance
{
    /// <summary><c>Breeze/Text</c>: the panel foreground of Breeze, the shipped default style.</summary>
    public static readonly (byte, byte, byte) BreezeLightText = (35, 38, 41);

    /// <summary><c>Breeze/BreezeDark/Text</c>.</summary>
    public static readonly (byte, byte, byte) BreezeDarkText = (252, 252, 252);

    /// <summary>The color scheme from the settings portal: 1 dark, 2 light, anything else no answer.</summary>
    /// <remarks>
    /// The enumeration is the portal specification's own: "A value of 0 indicates
    /// no preference" and 2 names prefer-light explicitly.
    /// </remarks>
    public static bool? FromColorScheme(long value) => value switch
    {
        1 => true,
        2 => false,
        _ => null,
    };

    /// <summary>An <c>R,G,B</c> or <c>#RRGGBB</c> KDE config color, or null when neither fits.</summary>
    /// <remarks>
    /// A fourth decimal field, the alpha, is accepted and ignored.
    /// </remarks>
    public static (byte R, byte G, byte B)? ParseColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        value = value.Trim();
        if (value[0] == '#')
        {
            // Exactly six hex digits are required; shifts and byte casts split them, so #3daee9
            // gives (61, 174, 233).
            return value.Length == 7 && int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int rgb)
                ? ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
                : null;
        }
        string[] fields = value.Split(',');
        // Each of the first three fields must be a whole number from 0 to 255 after trimming, so
        // 256 or -1 rejects the whole color; 239,240,241 gives (239, 240, 241).
        if (fields.Length is < 3 or > 4)
        {
            return null;
        }
        var values = new byte[3];
        for (int i = 0; i < 3; i++)
        {
            if (!byte.TryParse(fields[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
            {
                return null;
            }
        }
        return (values[0], values[1], values[2]);
    }

    /// <summary>Whether a color is a dark one: its weighted luma falls below 192.</summary>
    public static bool IsDark((byte Red, byte Green, byte Blue) color)
        => (color.Red * 11 + color.Green * 16 + color.Blue * 5) / 32 < 192;

    /// <summary>Dark or light from the KDE configuration, or null when neither key is there.</summary>
    public static bool? IsDarkFromKdeGlobals(KdeConfig kdeglobals)
    {
        (byte Red, byte Green, byte Blue)? window = ParseColor(kdeglobals.Get("Colors:Window", "BackgroundNormal"));
        // An explicit window background wins over the scheme name. The luma weights sum to 32, so
        // the integer division yields 0..255: (239, 240, 241) gives 7674 / 32 = 239, which is not
        // dark.
        if (window is not null)
        {
            return IsDark(window.Value);
        }
        // Otherwise any scheme name containing dark, in any case, counts as dark, BreezeDark for
        // example; an empty or missing name gives no answer.
        string? scheme = kdeglobals.Get("General", "ColorScheme");
        return string.IsNullOrEmpty(scheme)
            ? null
            : scheme.Contains("dark", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The active Plasma style, <c>default</c> when plasmarc says nothing.</summary>
    public static string PlasmaStyle(KdeConfig plasmarc)
    {
        string? name = plasmarc.Get("Theme", "name");
        // An empty value is treated like a missing one.
        return string.IsNullOrEmpty(name) ? "default" : name;
    }

    /// <summary>The panel foreground, falling back to Breeze's text color where nothing is configured.</summary>
    public static (byte R, byte G, byte B) PanelForeground(KdeConfig? styleColors, KdeConfig kdeglobals, bool dark)
        => ParseColor(styleColors?.Get("Colors:Window", "ForegroundNormal"))
            ?? ParseColor(kdeglobals.Get("Colors:Window", "ForegroundNormal"))
            ?? (dark ? BreezeDarkText : BreezeLightText);

    /// <summary>Whether any <c>:</c>-separated entry of <c>XDG_CURRENT_DESKTOP</c> is KDE.</summary>
    public static bool IsKde(string? currentDesktop)
        => (currentDesktop ?? "").Split(':').Any(desktop => desktop.Equals("KDE", StringComparison.OrdinalIgnoreCase));
}
