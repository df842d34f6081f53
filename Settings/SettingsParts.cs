/*
 * Provides builders for settings controls and recolours the standard Fluent brushes with the
 * settings kit palette. FluentInKitColours writes one resource dictionary for the light variant
 * and one for the dark variant into the root's theme dictionaries, so controls under that root
 * pick up matching brushes when the theme switches. Choice, Slider and Rebuildable each return a
 * ready control whose event handlers call back to the caller with the new value or a rebuild
 * action. Their state lives only in their closures.
 */
namespace TorveTra.Settings;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using BelsaRel.SettingsKit;
using Editor;

static class SettingsParts
{
    public static void FluentInKitColours(StyledElement root, SettingsAccent? accent = null)
    {
        // Both variants are built on every call, so the root holds light and dark colours at once
        // and a later theme switch needs no new call.
        foreach (bool dark in new[] { false, true })
        {
            // With no accent given, the palette falls back to BelsaRelBlue.
            var colors = SettingsColors.Palette(dark, accent ?? SettingsAccent.BelsaRelBlue);
            // Each call makes a new brush, and that one brush object is then shared by every key
            // that Set assigns it to.
            IBrush Brush(string key) => new SolidColorBrush(colors[key]);
            var resources = new ResourceDictionary
            {
                ["ControlCornerRadius"] = new CornerRadius(9),
            };

            var highlight = Brush("BelsaRelSettings.SelectedRow");
            Set(highlight, "SystemControlHighlightListAccentLowBrush", "SystemControlHighlightListAccentMediumBrush", "SystemControlHighlightListAccentHighBrush");
            var list = Brush("BelsaRelSettings.Surface2");
            Set(list, "SystemControlHighlightListLowBrush", "SystemControlHighlightListMediumBrush");

            var surface = Brush("BelsaRelSettings.Surface");
            Set(surface, "ButtonBackground");
            // The hover and pressed states of buttons reuse the list brush, so they look like
            // hovered list rows.
            Set(list, "ButtonBackgroundPointerOver", "ButtonBackgroundPressed");
            var border = Brush("BelsaRelSettings.Border");
            Set(border, "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed");
            var foreground = Brush("BelsaRelSettings.Text");
            Set(foreground, "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed");

            Set(surface, "ComboBoxBackground", "ComboBoxBackgroundUnfocused", "ComboBoxDropDownBackground");
            Set(list, "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed");
            Set(border, "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxDropDownBorderBrush");
            Set(foreground, "ComboBoxForeground", "ComboBoxItemForegroundSelected", "ComboBoxItemForegroundSelectedPointerOver", "ComboBoxItemForegroundSelectedPressed");
            Set(highlight, "ComboBoxItemBackgroundSelected", "ComboBoxItemBackgroundSelectedPointerOver", "ComboBoxItemBackgroundSelectedPressed");

            var accent2 = Brush("BelsaRelSettings.Accent");
            Set(
                accent2,
                "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed",
                "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed",
                "SystemControlHighlightAccentBrush");
            Set(border, "SliderTrackFill", "SliderTrackFillPointerOver", "SliderTrackFillPressed", "SystemControlBackgroundBaseLowBrush");

            // Assigning by variant key replaces any dictionary left by an earlier call instead of
            // merging into it.
            root.Resources.ThemeDictionaries[dark ? ThemeVariant.Dark : ThemeVariant.Light] = resources;

            // Set captures this loop pass's resources, so each variant's dictionary gets only its
            // own brushes, and a key set twice keeps the last brush.
            void Set(IBrush brush, params string[] keys)
            {
                foreach (var key in keys)
                    resources[key] = brush;
            }
        }
    }

    public static ComboBox Choice<T>(IReadOnlyList<T> items, Func<T, string> name, T selected, Action<T> changed, double width = 160)
    {
        var box = new ComboBox { MinWidth = width, VerticalAlignment = VerticalAlignment.Center };
        // The items are copied into a list so that a selected index always maps back to the same
        // item, even if the source list changes later.
        var list = items.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var item = new ComboBoxItem
            {
                Content = name(list[i])
            };
            AutomationProperties.SetName(item, name(list[i]));
            box.Items.Add(item);
            // If several items equal selected, the last one wins; if none does, the box starts
            // with no selection.
            if (EqualityComparer<T>.Default.Equals(list[i], selected))
                box.SelectedIndex = i;
        }
        // The handler is attached after the initial selection, so building the box never calls
        // changed.
        box.SelectionChanged += (_, _) =>
        {
            // The range check skips the -1 index that a cleared selection produces.
            if (box.SelectedIndex >= 0 && box.SelectedIndex < list.Count)
                changed(list[box.SelectedIndex]);
        };
        return box;
    }

    public static Control Slider(double value, double minimum, double maximum, string format, double factor, Action<double> changed)
    {
        var text = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 44,
            TextAlignment = TextAlignment.Right,
            FontFeatures = FontFeatureCollection.Parse("tnum")
        };
        SettingsColors.Bind(text, TextBlock.ForegroundProperty, "BelsaRelSettings.Text2");
        var slider = new Avalonia.Controls.Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -8),
            Value = Math.Clamp(value, minimum, maximum)
        };
        // The label shows the value times factor, while changed gets the raw value; for example,
        // 0.25 with factor 100 displays 25 in the given format and passes 0.25.
        text.Text = Editor.Form.Format(format, slider.Value * factor);
        slider.ValueChanged += (_, e) =>
        {
            text.Text = Editor.Form.Format(format, e.NewValue * factor);
            changed(e.NewValue);
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { slider, text }
        };
    }

    /// <summary>A border that rebuilds its content when the action handed to
    /// `build` is called: the control tree is replaced wholesale instead of
    /// being patched up in place.</summary>
    public static Border Rebuildable(Func<Action, Control> build)
    {
        var host = new Border();
        // Fill hands itself to build, so the built content can call it later to run build again
        // and replace host.Child with a fresh tree.
        void Fill() => host.Child = build(Fill);
        // The first build happens here, so the border already has content when it is returned.
        Fill();
        return host;
    }

    /// <summary>
    /// Fills the localised Export_Fps pattern with the rate, using the current culture.
    /// </summary>
    public static string Fps(int rate)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.Export_Fps, rate);
}
