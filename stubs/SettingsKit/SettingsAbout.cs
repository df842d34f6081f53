// Stand-in for the settings kit that the settings pages are built on: the About page, made from
// the app details, links and privacy words in the window's config.
namespace BelsaRel.SettingsKit;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>The About page.</summary>
public static class SettingsAbout
{
    /// <summary>The app's icon, name, version and description, its links, and the privacy note, as one panel.</summary>
    public static Control Page(SettingsContext context)
    {
        var app = context.Config.App;
        var texts = context.Config.Texts;

        var icon = new Image { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        void PickIcon() => icon.Source = icon.ActualThemeVariant == ThemeVariant.Dark ? app.IconDark ?? app.Icon : app.Icon;
        icon.ActualThemeVariantChanged += (_, _) => PickIcon();
        icon.AttachedToVisualTree += (_, _) => PickIcon();
        PickIcon();
        icon.IsVisible = app.Icon is not null || app.IconDark is not null;

        var name = new TextBlock { Text = app.Name, FontSize = 22, FontWeight = FontWeight.SemiBold };
        SettingsColors.Bind(name, TextBlock.ForegroundProperty, "BelsaRelSettings.Text");
        var version = new SelectableTextBlock { Text = string.Format(texts.VersionFormat, app.Version), FontSize = 12.5 };
        SettingsColors.Bind(version, SelectableTextBlock.ForegroundProperty, "BelsaRelSettings.Text2");
        var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { name, version } };
        if (!string.IsNullOrEmpty(app.Description))
            words.Children.Add(new TextBlock { Text = app.Description, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 4, 0, 0) });
        var header = new DockPanel { Children = { icon, words } };
        DockPanel.SetDock(icon, Dock.Left);
        words.Margin = new Thickness(icon.IsVisible ? 16 : 0, 0, 0, 0);

        var page = new StackPanel { Spacing = 20, Children = { header } };

        // The links as one wrapping row of buttons; the coffee button only when no link already goes there.
        var links = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        foreach (var link in app.Links)
            links.Children.Add(SettingsUi.Button(link.Title, () => link.Open(context)));
        if (!string.IsNullOrEmpty(app.CoffeeUrl) && app.Links.All(l => l.Url != app.CoffeeUrl))
            links.Children.Add(SettingsUi.Button(texts.Coffee, () => context.OpenUrl(app.CoffeeUrl), SettingsButtonKind.Primary));
        if (links.Children.Count > 0)
            page.Children.Add(SettingsUi.Group(texts.Links, [SettingsUi.Row(null, null, null, links)]));

        if (!string.IsNullOrEmpty(texts.PrivacyLabel) || !string.IsNullOrEmpty(texts.PrivacyText) || app.PrivacyPolicy is not null)
        {
            var policy = app.PrivacyPolicy is { } p ? SettingsUi.Button(p.Title, () => p.Open(context)) : null;
            var text = string.IsNullOrEmpty(texts.PrivacyText) ? null : texts.PrivacyText;
            var label = string.IsNullOrEmpty(texts.PrivacyLabel) ? null : texts.PrivacyLabel;
            page.Children.Add(SettingsUi.Group(texts.Privacy, [SettingsUi.Row(label, text, policy)]));
        }
        return page;
    }
}
