using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using BelsaRel.SettingsKit;

namespace TorveTra.Foundation;

/// <summary>
/// The app's colours, read from the Studio.* resources of App.axaml for the theme in force. Each
/// key hands out one brush, whose colour is set again when the theme or the resources change, so
/// what was built with it follows a change of appearance. Without the application's resources (a
/// test, a tool) each falls back to its light or dark value written here.
/// </summary>
public static class Palette
{
    /// <summary>The accent handed to the settings kit, for a light and a dark window.</summary>
    public static SettingsAccent StudioAccent { get; } = new(Color.FromRgb(0x00, 0x67, 0xC0), Color.FromRgb(0x4C, 0xC2, 0xFF));

    /// <summary>True while the application shows its dark theme.</summary>
    public static bool Dark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public static IBrush Accent => Brush("Studio.Accent", Dark ? StudioAccent.Dark : StudioAccent.Light);
    public static Color AccentColor => Accent is ISolidColorBrush solid ? solid.Color : StudioAccent.Light;
    public static IBrush Text => Brush("Studio.Text", Dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
    public static IBrush SecondaryText => Brush("Studio.SecondaryText", Dark ? Color.FromRgb(0xA8, 0xA8, 0xA8) : Color.FromRgb(0x5F, 0x5F, 0x5F));
    public static IBrush Track => Brush("Studio.Track", Dark ? Color.FromRgb(0x3A, 0x3A, 0x3A) : Color.FromRgb(0xE3, 0xE3, 0xE3));
    public static IBrush Panel => Brush("Studio.Panel", Dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static IBrush Card => Brush("Studio.Card", Dark ? Color.FromRgb(0x32, 0x32, 0x32) : Colors.White);
    public static IBrush Separator => Brush("Studio.Separator", Dark ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0, 0, 0));
    public static IBrush Warning => Brush("Studio.Warning", Dark ? Color.FromRgb(0xFC, 0xB4, 0x4C) : Color.FromRgb(0x9D, 0x5D, 0x00));
    public static IBrush Red => Brush("Studio.Red", Color.FromRgb(0xE0, 0x3A, 0x3A));

    /// <summary>The colour of marked spans and followed areas, the same in both themes.</summary>
    public static Color Amber { get; } = Color.FromRgb(0xF5, 0xA6, 0x23);

    /// <summary>Binds a property of control to a themed resource, so it follows the theme while shown.</summary>
    public static T Themed<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    private static readonly Dictionary<string, SolidColorBrush> Brushes = [];
    private static Application? s_application;

    private static IBrush Brush(string key, Color fallback)
    {
        var app = Application.Current;
        if (app is null)
            return new SolidColorBrush(fallback);
        // the brushes belong to one application and its thread; another (a test's) starts anew
        if (app != s_application)
        {
            s_application = app;
            Brushes.Clear();
            app.ActualThemeVariantChanged += (_, _) => Refresh(app);
            app.ResourcesChanged += (_, _) => Refresh(app);
        }
        if (!Brushes.TryGetValue(key, out var brush))
            Brushes[key] = brush = new SolidColorBrush(Resource(app, key) ?? fallback);
        return brush;
    }

    private static Color? Resource(Application app, string key) =>
        app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is ISolidColorBrush brush ? brush.Color : null;

    private static void Refresh(Application app)
    {
        if (app != s_application)
            return;
        foreach (var (key, brush) in Brushes)
            if (Resource(app, key) is { } color)
                brush.Color = color;
    }
}
