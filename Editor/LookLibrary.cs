using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Editor;

/// <summary>The looks to choose from: the built-in ones, then those the user saved, kept in the settings folder.</summary>
public static class LookLibrary
{
    static List<Look>? s_saved;

    static string FilePath => Paths.Path("looks.json");

    /// <summary>Raised when the saved looks change.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<Look> Saved => s_saved ??= Load();

    public static IEnumerable<Look> All => Look.BuiltIn.Concat(Saved);

    /// <summary>Saves a style under a name, without what belongs to one recording; a look of that name is replaced.</summary>
    public static void Save(ProjectStyle style, string name)
    {
        var looks = Saved.Where(l => l.Name != name).ToList();
        looks.Add(new Look { Name = name, Style = NewProjectStyle.Cleaned(style) });
        Replace(looks);
    }

    /// <summary>Puts these looks in place of the saved ones.</summary>
    public static void Replace(List<Look> looks)
    {
        s_saved = looks;
        try
        {
            Directory.CreateDirectory(AppInfo.SettingsFolder);
            File.WriteAllText(FilePath, ProjectJson.Serialize(looks));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write(e, "looks");
        }
        Changed?.Invoke();
    }

    static List<Look> Load()
    {
        try
        {
            return File.Exists(FilePath) ? ProjectJson.Deserialize<List<Look>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            Log.Write(e, "looks");
            return [];
        }
    }
}

/// <summary>A small picture of a look: its background, with the recording's frame on it.</summary>
public sealed class LookSwatch : Border
{
    public LookSwatch(ProjectStyle style)
    {
        Width = 72;
        Height = 44;
        CornerRadius = new CornerRadius(6);
        ClipToBounds = true;
        if (style.BackgroundKind == BackgroundKind.Color)
        {
            Background = new SolidColorBrush(Form.Avalonia(style.Color));
        }
        else
        {
            var gradient = BackgroundGradient.Preset(style.Gradient);
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Form.Avalonia(gradient.Start), 0), new GradientStop(Form.Avalonia(gradient.End), 1) },
            };
        }
        double inset = style.Padding * Height;
        Child = new Border
        {
            Margin = new Thickness(inset),
            CornerRadius = new CornerRadius(style.CornerRadiusFor(new SizeD(Width, Height))),
            Background = new SolidColorBrush(Color.FromRgb(236, 238, 242)),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 6 * style.Shadow, Color = Color.FromArgb((byte)(120 * style.Shadow), 0, 0, 0) }),
        };
    }
}
