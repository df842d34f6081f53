// Stand-in for the settings kit that the settings pages are built on: what a settings window is
// made from (its sections, texts, app details and links) and what each page is handed.
namespace BelsaRel.SettingsKit;

using Avalonia.Controls;
using Avalonia.Media;

/// <summary>Everything a <see cref="SettingsWindow"/> shows: its sections, texts, app details and colours.</summary>
public sealed class SettingsConfig
{
    /// <summary>The sections in the order the sidebar lists them.</summary>
    public IReadOnlyList<SettingsSection> Sections { get; init; } = [];

    /// <summary>The kit's own words, in the app's language.</summary>
    public SettingsTexts Texts { get; init; } = new();

    /// <summary>The app the About page describes.</summary>
    public SettingsAppInfo App { get; init; } = new();

    /// <summary>Opens a web address; without one, the window's launcher opens it.</summary>
    public Action<string>? OpenUrl { get; init; }

    /// <summary>The accent the window's colours are built around.</summary>
    public SettingsAccent Accent { get; init; } = SettingsAccent.BelsaRelBlue;
}

/// <summary>One entry of the sidebar and the page it opens, built afresh each time it is shown.</summary>
public sealed record SettingsSection(string Id, string Title, SettingsIcon Icon, Func<SettingsContext, Control> Page);

/// <summary>The words the kit itself shows.</summary>
public sealed class SettingsTexts
{
    public string Close { get; init; } = "Close";
    public string Settings { get; init; } = "Settings";
    /// <summary>The sidebar's name for screen readers.</summary>
    public string Sections { get; init; } = "Sections";
    public string Coffee { get; init; } = "Buy me a coffee";
    /// <summary>A format with <c>{0}</c> for the version.</summary>
    public string VersionFormat { get; init; } = "Version {0}";
    public string Links { get; init; } = "Links";
    public string Privacy { get; init; } = "Privacy";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

/// <summary>The app as the About page shows it.</summary>
public sealed class SettingsAppInfo
{
    public IImage? Icon { get; init; }
    /// <summary>The icon for a dark theme; <see cref="Icon"/> when unset.</summary>
    public IImage? IconDark { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string? Description { get; init; }
    public string? CoffeeUrl { get; init; }
    public IReadOnlyList<SettingsLinkItem> Links { get; init; } = [];
    public SettingsLinkItem? PrivacyPolicy { get; init; }
}

/// <summary>A link: a web address to open, or a guide to show in the app.</summary>
public sealed record SettingsLinkItem(string Title, string? Url = null, Action? Guide = null)
{
    /// <summary>Shows the guide, or else opens the address.</summary>
    internal void Open(SettingsContext context)
    {
        if (Guide is not null)
            Guide();
        else if (!string.IsNullOrEmpty(Url))
            context.OpenUrl(Url);
    }
}

/// <summary>What a page builder is handed: the window, its config and the section being built.</summary>
public sealed class SettingsContext
{
    internal SettingsContext(SettingsConfig config, SettingsWindow window, SettingsSection section)
    {
        Config = config;
        Window = window;
        Section = section;
    }

    public SettingsConfig Config { get; }
    public SettingsWindow Window { get; }
    public SettingsSection Section { get; }

    /// <summary>Opens a web address through the config, or through the window's launcher.</summary>
    public void OpenUrl(string url)
    {
        if (Config.OpenUrl is { } open)
        {
            open(url);
            return;
        }
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && TopLevel.GetTopLevel(Window) is { } top)
            _ = top.Launcher.LaunchUriAsync(uri);
    }
}

/// <summary>A sidebar icon: one glyph of an icon font.</summary>
public sealed record SettingsIcon(string Text, FontFamily? Font)
{
    public static SettingsIcon Glyph(string glyph, FontFamily? font = null) => new(glyph, font);

    /// <summary>The glyph as a text block of the given size.</summary>
    internal Control Build(double size)
    {
        var text = new TextBlock
        {
            Text = Text,
            FontSize = size,
            Width = size + 4,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        if (Font is not null)
            text.FontFamily = Font;
        return text;
    }
}

/// <summary>Addresses of the maker's public web pages.</summary>
public static class SettingsWeb
{
    const string Site = "https://belsarel.com/";

    /// <summary>The page at <paramref name="path"/> in the given language; English pages have no language prefix.</summary>
    public static string Page(string path, string? language)
    {
        var prefix = string.IsNullOrEmpty(language) || language.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? ""
            : language.ToLowerInvariant() + "/";
        return Site + prefix + path.TrimStart('/');
    }
}
