/*
 * Builds Avalonia controls for settings forms, each wired to a getter and setter pair so that
 * edits write back through the setter. Every bound control registers a refresher in this
 * instance's list, and Refresh replays those refreshers to pull current values back into the
 * controls. The shared _updating flag tells change handlers that a change came from a refresh
 * rather than from the user. Static helpers lay out labels, rows, cards, buttons and menus, and
 * convert between RGBA and Avalonia colors. Callers build controls, then call Refresh to show
 * initial values, and call it again after outside changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Foundation;
using TorveTra.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorveTra.Editor;

/// <summary>
/// Builder for settings forms with two-way bindings. Change handlers fire only on user edits.
/// Refresh() runs after values change elsewhere and updates every control without
/// firing its change handler — the _updating flag is the muzzle.
/// </summary>
public sealed class Form
{
    /// <summary>
    /// One entry per bound control, run in the order the controls were built.
    /// </summary>
    private readonly List<Action> _refreshers = new();
    private bool _updating;

    /// <summary>
    /// While refreshers run, any change events they raise see _updating set and skip their setters.
    /// The finally block clears the flag even if a refresher throws, so later user edits are not
    /// silently dropped.
    /// </summary>
    public void Refresh()
    {
        _updating = true;
        try { foreach (var refresh in _refreshers) refresh(); }
        finally { _updating = false; }
    }

    /// <summary>
    /// Only forgets the refreshers; controls already built keep their event handlers and can still
    /// call their setters.
    /// </summary>
    public void Clear() => _refreshers.Clear();
    public void OnRefresh(Action refresh) => _refreshers.Add(refresh);

    // MARK: Primitives

    public static TextBlock Header(string text) => new()
    {
        Text = text, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, FontSize = 13,
        Margin = new Thickness(4, 14, 0, 6),
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Palette.SecondaryText,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
    };

    /// Plain-text row label. TextBlock, NOT the Label control: Label defaults to tab-stop
    /// focusable — tabbing into one paints Fluent's rounded focus rectangle around the text.
    public static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// Grouped rows in a rounded card with an optional header above and
    /// footer caption below.
    public static StackPanel Section(string? header, IEnumerable<Control?> rows, string? footer = null)
    {
        // Null entries in rows are skipped, so callers can pass conditional rows as null.
        var col = new StackPanel { Spacing = 10 };
        foreach (var r in rows) if (r != null) col.Children.Add(r);
        var card = new Border { Background = Palette.Card, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), BorderBrush = Palette.Separator, BorderThickness = new Thickness(1), Child = col };
        var outer = new StackPanel();
        if (header != null) outer.Children.Add(Header(header));
        outer.Children.Add(card);
        if (footer != null) outer.Children.Add(new TextBlock { Text = footer, FontSize = 11.5, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 4, 0) });
        return outer;
    }

    /// Row = label left, trailing control right.
    public static Grid Row(string title, Control control)
    {
        // The star column takes the remaining width and pushes the control, sized to its content,
        // to the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(Label(title));
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    public static Grid Row(Control left, Control right)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// Slider bound to a double; factor scales the displayed value (percent sliders store 0.0–1.0).
    public Control Slider(string title, Func<double> get, Action<double> set, double minimum, double maximum, string format, double factor = 1, Func<bool>? enabled = null)
    {
        // The tnum font feature gives tabular digits so the value readout keeps its width while
        // dragging.
        var value = new TextBlock { Foreground = Palette.SecondaryText, FontFeatures = global::Avalonia.Media.FontFeatureCollection.Parse("tnum") };
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Margin = new Thickness(0, -6, 0, -10) };
        // The starting value is clamped into the slider's range.
        slider.Value = Math.Clamp(get(), minimum, maximum);
        // The readout is updated on every change, including refreshes, but set receives the
        // unscaled slider value. For example, with format "%.0f%%" and factor 100, a value of 0.42
        // shows "42 %" while 0.42 is stored.
        slider.ValueChanged += (_, e) => { value.Text = Format(format, e.NewValue * factor); if (!_updating) set(e.NewValue); };
        OnRefresh(() =>
        {
            var current = get();
            // The 1e-9 tolerance avoids reassigning the value over floating-point noise.
            if (Math.Abs(slider.Value - current) > 1e-9) slider.Value = current;
            value.Text = Format(format, current * factor);
            if (enabled != null) slider.IsEnabled = enabled();
        });
        var stack = new StackPanel();
        stack.Children.Add(Row(title, value));
        stack.Children.Add(slider);
        return stack;
    }

    /// Speed slider: 0–1 slider with directional captions on either side.
    public Control SpeedSlider(string title, string slow, string fast, Func<double> get, Action<double> set, Func<bool>? enabled = null)
    {
        var slider = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(0, -6, 0, -10) };
        slider.Value = Math.Clamp(get(), 0, 1);
        slider.ValueChanged += (_, e) => { if (!_updating) set(e.NewValue); };
        OnRefresh(() =>
        {
            // Same tolerance check as Slider; there is no readout to update here.
            if (Math.Abs(slider.Value - get()) > 1e-9) slider.Value = get();
            if (enabled != null) slider.IsEnabled = enabled();
        });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        var left = Caption(slow); left.VerticalAlignment = VerticalAlignment.Center;
        var right = Caption(fast); right.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(left);
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        var stack = new StackPanel();
        stack.Children.Add(Label(title));
        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Two printf-style patterns are mapped to .NET formats, and any other string is used directly
    /// as a .NET numeric format. For example, "%.1fx" with 2 gives "2.0x", or "2,0x" in a culture
    /// that uses a decimal comma.
    /// </summary>
    public static string Format(string format, double value) => format switch
    {
        "%.0f%%" => (value).ToString("0", CultureInfo.CurrentCulture) + " %",
        "%.1fx" => (value).ToString("0.0", CultureInfo.CurrentCulture) + "x",
        _ => value.ToString(format, CultureInfo.CurrentCulture),
    };

    public CheckBox Toggle(string title, Func<bool> get, Action<bool> set, string? help = null, Func<bool>? enabled = null)
    {
        var box = new CheckBox { Content = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap } };
        if (help != null) ToolTip.SetTip(box, help);
        // An indeterminate (null) IsChecked is stored as false.
        box.IsCheckedChanged += (_, _) => { if (!_updating) set(box.IsChecked == true); };
        OnRefresh(() => { box.IsChecked = get(); if (enabled != null) box.IsEnabled = enabled(); });
        return box;
    }

    /// Pop-up picker with labeled options.
    public Control Picker<T>(string? title, IReadOnlyList<T> items, Func<T, string> name, Func<T> get, Action<T> set, Func<bool>? enabled = null)
        where T : notnull
    {
        // Display names are computed once here, so later renames of items are not reflected.
        var combo = new ComboBox { ItemsSource = items.Select(name).ToList(), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The index check skips the -1 that the combo reports when nothing is selected.
        combo.SelectionChanged += (_, _) => { if (!_updating && combo.SelectedIndex >= 0 && combo.SelectedIndex < items.Count) set(items[combo.SelectedIndex]); };
        OnRefresh(() =>
        {
            // Uses default equality. A value not found in items gives -1, which clears the
            // selection.
            var index = items.ToList().IndexOf(get());
            if (combo.SelectedIndex != index) combo.SelectedIndex = index;
            if (enabled != null) combo.IsEnabled = enabled();
        });
        return title == null ? (Control)combo : Row(title, combo);
    }

    /// Segmented control: one toggle button per item; clicking a segment commits its item.
    public Control Segmented<T>(IReadOnlyList<T> items, Func<T, string> name, Func<T> get, Action<T> set)
        where T : notnull
    {
        var grid = new UniformGrid { Rows = 1 };
        var buttons = new List<ToggleButton>();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var button = new ToggleButton
            {
                Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = new TextBlock { Text = name(item) } },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(4, 4),
                Margin = new Thickness(1, 0),
            };
            // A ToggleButton flips its own IsChecked on click, so clicking the already selected
            // segment would uncheck it. The Refresh that follows resets every segment to match
            // get().
            button.Click += (_, _) => { if (!_updating) set(item); Refresh(); };
            buttons.Add(button);
            grid.Children.Add(button);
        }
        OnRefresh(() =>
        {
            for (var index = 0; index < items.Count; index++) buttons[index].IsChecked = EqualityComparer<T>.Default.Equals(items[index], get());
        });
        return grid;
    }

    public TextBox Field(Func<string> get, Action<string> set, string? placeholder = null, bool multiline = false)
    {
        var box = new TextBox { PlaceholderText = placeholder, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (multiline) box.MinHeight = 56;
        // Comparing with get() avoids calling set when the text already matches, such as right
        // after a refresh assigns it. Null text is stored as "".
        box.TextChanged += (_, _) => { if (!_updating && box.Text != get()) set(box.Text ?? ""); };
        // The focus check keeps a refresh from overwriting text the user is typing.
        OnRefresh(() => { if (!box.IsFocused && box.Text != get()) box.Text = get(); });
        return box;
    }

    /// Three-by-three anchor grid: one cell per horizontal/vertical position,
    /// the selected one highlighted.
    public Control PositionGrid(Func<(Horizontal, Vertical)> get, Action<Horizontal, Vertical> set)
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto") };
        var cells = new List<(Border view, Horizontal h, Vertical v)>();
        foreach (var v in Enum.GetValues<Vertical>())
            foreach (var h in Enum.GetValues<Horizontal>())
            {
                var cell = new Border { Width = 22, Height = 14, CornerRadius = new CornerRadius(3), Margin = new Thickness(1.5), Cursor = new Cursor(StandardCursorType.Hand) };
                // Calls set directly and then Refresh, so the highlight moves at once.
                cell.PointerPressed += (_, _) => { set(h, v); Refresh(); };
                // The enum values are used directly as row and column indexes, so only values 0 to
                // 2 fall inside the three-by-three grid.
                Grid.SetRow(cell, (int)v);
                Grid.SetColumn(cell, (int)h);
                grid.Children.Add(cell);
                cells.Add((cell, h, v));
            }
        OnRefresh(() =>
        {
            var (selectedH, selectedV) = get();
            foreach (var cell in cells) cell.view.Background = cell.h == selectedH && cell.v == selectedV ? Palette.Accent : Palette.Track;
        });
        return grid;
    }

    /// Horizontal swatch well: tappable discs, the selected one ringed.
    public Control Swatches(IReadOnlyList<RGBA> colors, Func<RGBA> get, Action<RGBA> set)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var rings = new List<(Ellipse ring, RGBA color)>();
        foreach (var color in colors)
        {
            // The thin half-transparent gray stroke keeps discs visible against a background of
            // similar color.
            var circle = new Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(Avalonia(color)), Stroke = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128), 1), StrokeThickness = 1 };
            // The outer ring has no stroke until a refresh marks its color as selected.
            var ring = new Ellipse { Width = 22, Height = 22, StrokeThickness = 2.5 };
            // A transparent background makes the whole 22-pixel well respond to clicks, not just
            // the painted ellipses.
            var well = new Panel { Width = 22, Height = 22, Cursor = new Cursor(StandardCursorType.Hand), Children = { ring, circle }, Background = Brushes.Transparent };
            circle.HorizontalAlignment = HorizontalAlignment.Center;
            circle.VerticalAlignment = VerticalAlignment.Center;
            well.PointerPressed += (_, _) => { set(color); Refresh(); };
            rings.Add((ring, color));
            stack.Children.Add(well);
        }
        OnRefresh(() =>
        {
            // Colors are compared with RGBA equality, so every swatch equal to the current color
            // is ringed.
            foreach (var item in rings) item.ring.Stroke = get() == item.color ? Palette.Accent : null;
        });
        return stack;
    }

    /// <summary>
    /// Channels in 0 to 1 are scaled to bytes with rounding. For example, 0.5 gives 127.5, which
    /// Math.Round rounds to even, giving 128. Note that FromArgb takes alpha first.
    /// </summary>
    public static Color Avalonia(RGBA c) => Color.FromArgb((byte)Math.Round(c.Alpha * 255), (byte)Math.Round(c.Red * 255), (byte)Math.Round(c.Green * 255), (byte)Math.Round(c.Blue * 255));
    /// <summary>
    /// The reverse of Avalonia(); a byte of 128 becomes about 0.502, which converts back to 128.
    /// </summary>
    public static RGBA Rgba(Color c) => new(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);

    /// Color well backed by a color picker.
    public Control ColorWell(Func<RGBA> get, Action<RGBA> set, bool alpha = false)
    {
        var picker = new global::Avalonia.Controls.ColorPicker { IsAlphaEnabled = alpha, IsAlphaVisible = alpha, Width = 56 };
        picker.ColorChanged += (_, e) => { if (!_updating) set(Rgba(e.NewColor)); };
        // The picker is assigned only when its color differs, which avoids needless ColorChanged
        // events.
        OnRefresh(() => { var c = Avalonia(get()); if (picker.Color != c) picker.Color = c; });
        return picker;
    }

    // MARK: Buttons & menus

    public static Button Button(string text, Action click, string? glyph = null, string? help = null, bool accent = false)
    {
        // With a glyph, the content is an icon-and-text label from Icons.Label; otherwise it is
        // the plain text.
        var button = new Button { Content = glyph != null ? Icons.Label(glyph, text) : text };
        if (accent) button.Classes.Add("accent");
        if (help != null) ToolTip.SetTip(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    public static Button IconButton(string glyph, Action click, string help)
    {
        var button = new Button { Content = Icons.Make(glyph), Padding = new Thickness(5, 3), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        ToolTip.SetTip(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    public static Button Link(string text, Action click, IBrush? brush = null)
    {
        var button = new Button { Content = new TextBlock { Text = text, Foreground = brush ?? Palette.Accent }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        button.Click += (_, _) => click();
        return button;
    }

    public static Button MenuButton(object content, IEnumerable<(string title, Action? action, bool enabled)> items, string? help = null)
    {
        var button = new Button { Content = content };
        if (help != null) ToolTip.SetTip(button, help);
        var flyout = new MenuFlyout();
        foreach (var (title, action, enabled) in items)
        {
            // A "-" title adds a separator, and its action and enabled values are ignored.
            if (title == "-") { flyout.Items.Add(new Separator()); continue; }
            // An item with no action is shown disabled even when enabled is true.
            var item = new MenuItem { Header = title, IsEnabled = enabled && action != null };
            if (action != null) item.Click += (_, _) => action();
            flyout.Items.Add(item);
        }
        button.Flyout = flyout;
        return button;
    }

    // MARK: Misc

    public static Control Warning(string text)
    {
        var icon = Icons.Make("\uF882", 13, Palette.Warning, true);
        // MaxWidth makes long warnings wrap beside the icon instead of widening the row.
        var label = new TextBlock { Text = text, FontSize = 12, Foreground = Palette.Warning, TextWrapping = TextWrapping.Wrap, MaxWidth = 250 };
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, label } };
    }
}
