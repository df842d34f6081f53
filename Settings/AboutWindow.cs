/*
 * The About window: the logo, the name and version, what the studio does, and its terms, with a
 * link to the website. Body builds that content; embedded leaves out the logo and the name for a
 * host that shows its own heading. Only one window is open at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Resources;

namespace TorveTra.Settings;

/// <summary>Who the studio is and what it does.</summary>
public sealed class AboutWindow : Window
{
    private static AboutWindow? s_window;

    /// <summary>Opens About, or brings the open window forward.</summary>
    public static void ShowSingle()
    {
        s_window ??= new AboutWindow();
        WindowHelpers.Present(s_window);
    }

    private AboutWindow()
    {
        Title = Strings.About_Title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);
        Content = Body(embedded: false);
        Closed += (_, _) => s_window = null;
    }

    /// <summary>The About content; embedded leaves out the logo and name that a host shows itself.</summary>
    public static Control Body(bool embedded)
    {
        var body = new StackPanel { Spacing = 8, Margin = embedded ? new Thickness(0) : new Thickness(28, 24) };
        if (!embedded)
        {
            var logo = AppIcons.LogoImage(72);
            logo.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(logo);
            body.Children.Add(new TextBlock { Text = "Studio", FontSize = 24, FontWeight = FontWeight.SemiBold });
        }
        body.Children.Add(Palette.Themed(new TextBlock { Text = string.Format(Strings.About_Version, AppInfo.Version) },
            TextBlock.ForegroundProperty, "Studio.SecondaryText"));
        body.Children.Add(new TextBlock { Text = Strings.About_Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) });

        // What the studio does, one line each.
        foreach (var feature in new[] { Strings.About_FeatureRecord, Strings.About_FeatureZoom, Strings.About_FeatureEdit,
                     Strings.About_FeatureExport, Strings.About_FeaturePrivate })
            body.Children.Add(new TextBlock { Text = "•  " + feature, TextWrapping = TextWrapping.Wrap });

        var terms = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        // Empty lines are skipped, so a build without a copyright notice leaves no gap.
        foreach (var line in new[] { AppInfo.Copyright, Strings.About_Free, Strings.About_License, Strings.About_MadeIn })
            if (line.Length > 0)
                terms.Children.Add(Palette.Themed(new TextBlock { Text = line, FontSize = 12.5, TextWrapping = TextWrapping.Wrap },
                    TextBlock.ForegroundProperty, "Studio.SecondaryText"));
        body.Children.Add(terms);
        body.Children.Add(Form.Link(Strings.About_Website, () => FileManager.Open(StudioWeb.Home(Reviews.Language()))));
        return body;
    }
}
