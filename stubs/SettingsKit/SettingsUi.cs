// Stand-in for the settings kit that the settings pages are built on: the building blocks of a
// page (groups of rows, buttons, switches, notes and path fields) as Avalonia controls.
namespace BelsaRel.SettingsKit;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>How strongly a note reads.</summary>
public enum SettingsTone { Normal, Muted }

/// <summary>A plain button, or the accented one that does the row's main thing.</summary>
public enum SettingsButtonKind { Normal, Primary }

/// <summary>Builds the controls a settings page is made of.</summary>
public static class SettingsUi
{
    /// <summary>A page: its parts stacked from the top; null parts are left out.</summary>
    public static Control Page(IEnumerable<Control?> parts)
    {
        var page = new StackPanel { Spacing = 20 };
        foreach (var part in parts)
            if (part is not null)
                page.Children.Add(part);
        return page;
    }

    /// <summary>A titled card of rows with lines between the visible ones, and footer notes under it.</summary>
    public static Control Group(string? title, IEnumerable<Control?> rows, IEnumerable<string>? footer = null)
    {
        var group = new StackPanel { Spacing = 6 };
        if (!string.IsNullOrEmpty(title))
        {
            var header = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 0) };
            SettingsColors.Bind(header, TextBlock.ForegroundProperty, "BelsaRelSettings.Text");
            group.Children.Add(header);
        }

        var list = new StackPanel();
        var items = new List<Border>();
        foreach (var row in rows)
        {
            if (row is null)
                continue;
            // A row is its own bordered strip; anything else is wrapped in one that shows while it does.
            var item = row as Border;
            if (item is null)
            {
                var wrapper = new Border { Padding = new Thickness(14, 10), Child = row, IsVisible = row.IsVisible };
                row.PropertyChanged += (_, e) =>
                {
                    if (e.Property == Visual.IsVisibleProperty)
                        wrapper.IsVisible = row.IsVisible;
                };
                item = wrapper;
            }
            items.Add(item);
            list.Children.Add(item);
        }

        // The first visible row has no line above it, whichever rows are hidden.
        void Dividers()
        {
            var first = true;
            foreach (var item in items)
            {
                item.BorderThickness = new Thickness(0, first || !item.IsVisible ? 0 : 1, 0, 0);
                if (item.IsVisible)
                    first = false;
            }
        }
        foreach (var item in items)
        {
            SettingsColors.Bind(item, Border.BorderBrushProperty, "BelsaRelSettings.Border");
            item.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.IsVisibleProperty)
                    Dividers();
            };
        }
        Dividers();

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = list,
        };
        SettingsColors.Bind(card, Border.BackgroundProperty, "BelsaRelSettings.Surface");
        SettingsColors.Bind(card, Border.BorderBrushProperty, "BelsaRelSettings.Border");
        group.Children.Add(card);

        foreach (var line in footer ?? [])
            if (!string.IsNullOrEmpty(line))
                group.Children.Add(Note(line, SettingsTone.Muted));
        return group;
    }

    /// <summary>A row: a title and a smaller line under it on the left, a control on the right, and an optional control below.</summary>
    public static SettingsRow Row(string? title, string? sub, Control? trailing, Control? below = null)
        => new(title, sub, trailing, below);

    /// <summary>A button; <paramref name="click"/>, when given, runs on each click.</summary>
    public static SettingsButton Button(string text, Action? click = null, SettingsButtonKind kind = SettingsButtonKind.Normal)
    {
        var button = new SettingsButton { Text = text };
        if (kind == SettingsButtonKind.Primary)
            button.Classes.Add("accent");
        if (click is not null)
            button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Buttons side by side; nulls are left out.</summary>
    public static Control Buttons(params Control?[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var button in buttons)
            if (button is not null)
                panel.Children.Add(button);
        return panel;
    }

    /// <summary>An on/off switch; <paramref name="changed"/>, when given, gets each new state.</summary>
    public static ToggleSwitch Switch(bool on, Action<bool>? changed = null)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = on,
            OnContent = null,
            OffContent = null,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (changed is not null)
            toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>A wrapped line of text outside any card.</summary>
    public static TextBlock Note(string text, SettingsTone tone = SettingsTone.Normal)
    {
        var note = new TextBlock
        {
            Text = text,
            FontSize = tone == SettingsTone.Muted ? 12 : 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0),
        };
        SettingsColors.Bind(note, TextBlock.ForegroundProperty, tone == SettingsTone.Muted ? "BelsaRelSettings.Text2" : "BelsaRelSettings.Text");
        return note;
    }

    /// <summary>A read-only field showing a path or an id, which can be selected and copied.</summary>
    public static SettingsPathBox PathBox(string path) => new(path);
}

/// <summary>A row of a group; <see cref="Label"/> and <see cref="Sub"/> hide while they have no text.</summary>
public sealed class SettingsRow : Border
{
    internal SettingsRow(string? title, string? sub, Control? trailing, Control? below)
    {
        Padding = new Thickness(14, 10);
        Label = Text(title, 13.5, "BelsaRelSettings.Text");
        Sub = Text(sub, 12, "BelsaRelSettings.Text2");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { Label, Sub } };
        grid.Children.Add(words);
        if (trailing is not null)
        {
            trailing.Margin = new Thickness(12, 0, 0, 0);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 1);
            grid.Children.Add(trailing);
            // A switch or a list takes its spoken name from the row's title.
            if (trailing is not Button and not Panel && title is not null)
                AutomationProperties.SetLabeledBy(trailing, Label);
        }
        if (below is not null)
        {
            if (title is not null || sub is not null || trailing is not null)
                below.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(below, 1);
            Grid.SetColumnSpan(below, 2);
            grid.Children.Add(below);
        }
        Child = grid;
    }

    /// <summary>The row's title.</summary>
    public TextBlock Label { get; }

    /// <summary>The smaller line under the title.</summary>
    public TextBlock Sub { get; }

    static TextBlock Text(string? text, double size, string color)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, IsVisible = !string.IsNullOrEmpty(text) };
        SettingsColors.Bind(block, TextBlock.ForegroundProperty, color);
        block.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                block.IsVisible = !string.IsNullOrEmpty(block.Text);
        };
        return block;
    }
}

/// <summary>A settings button whose caption is plain text.</summary>
public sealed class SettingsButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);

    public SettingsButton()
    {
        VerticalAlignment = VerticalAlignment.Center;
        Padding = new Thickness(12, 5);
    }

    /// <summary>The caption, which is also the button's spoken name.</summary>
    public string? Text
    {
        get => Content as string;
        set => Content = value;
    }
}

/// <summary>A framed read-only field; <see cref="Text"/> is the field inside.</summary>
public sealed class SettingsPathBox : Border
{
    internal SettingsPathBox(string path)
    {
        Text = new TextBox
        {
            Text = path,
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 12,
            MinHeight = 0,
            Padding = new Thickness(8, 5),
        };
        SettingsColors.Bind(Text, TextBox.ForegroundProperty, "BelsaRelSettings.Text2");
        CornerRadius = new CornerRadius(6);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        SettingsColors.Bind(this, BackgroundProperty, "BelsaRelSettings.Surface2");
        Child = Text;
    }

    /// <summary>The field itself, to name or read.</summary>
    public TextBox Text { get; }
}
