/*
 * Builds two-way form controls for property panels and toolbar menus, keeping them in step with
 * the model through one shared list of refresher closures. Each control factory takes a getter and
 * a setter: a user edit calls the setter unless `_updating` is true, and the control's refresher
 * re-reads the getter. Refresh runs every refresher with `_updating` set, so values written into
 * controls are not passed back to the model. Static helpers such as Header, Section, Row, Button
 * and MenuButton build unbound layout and need no Form instance. Segmented controls re-fit their
 * column widths and label font sizes through FitSegments whenever their grid is resized.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Editor;

/// <summary>
/// Imperative form kit.  A <b>Form</b> is a stack of controls plus a refresh method: loading the
/// form from the model and the two-way binding are the same code, because every refresher re-reads
/// the model and `_updating` guards against echo when a change originates in the form.  The
/// property panel and the toolbar flyouts are both built from these helpers.
/// </summary>
public sealed partial class Form
{
    /// <summary>
    /// True only while Refresh runs its refreshers; every control's change handler checks it, so a
    /// value set by a refresher is never handed back to the model's setter.
    /// </summary>
    private bool _updating;

    /// <summary>Prefix of a menu item title that renders as a checked entry.</summary>
    public const string Checked = "✓ ";

    /// <summary>
    /// Refreshers run in registration order, one per bound control, so a form that builds the same
    /// control twice refreshes both copies.
    /// </summary>
    private readonly List<Action> _refreshers = new();

    /// <summary>
    /// One definitive refresh per model change, guarded against echo of form-originated changes.
    /// </summary>
    public void Refresh()
    {
        // Set before the loop because refresher assignments such as a slider value, checked state
        // or selected index raise change events synchronously, and the handlers must ignore them.
        _updating = true;
        try
        {
            foreach (var refresher in _refreshers) refresher();
        }
        finally
        {
            // Reset in finally, so an exception from a getter does not leave the form ignoring all
            // later user edits.
            _updating = false;
        }
    }

    /// <summary>
    /// Drops every refresher; controls built earlier still call their setters on user edits but no
    /// longer follow the model on Refresh.
    /// </summary>
    public void Clear() => _refreshers.Clear();

    /// <summary>Register a refresher; it runs on every Refresh().</summary>
    public void OnRefresh(Action refresh) => _refreshers.Add(refresh);

    // MARK: - Layout atoms

    /// <summary>A section header above a card.</summary>
    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        FontSize = 13,
        Margin = new(4, 14, 0, 6)
    };

    /// <summary>Wrapping secondary caption under a header.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Palette.SecondaryText,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 2, 0, 0)
    };

    /// <summary>
    /// A form's row label: vertically centered, wrapping so long labels keep all their words in
    /// narrow sections.
    /// </summary>
    public static TextBlock Label(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// A titled <b>card</b>: card fill, 8px corners, 1px separator stroke, 10px row spacing
    /// inside; an optional secondary footer under the card.
    /// </summary>
    public static Avalonia.Controls.StackPanel Section(
        string? header, IEnumerable<Control?> rows, string? footer = null)
    {
        // Null rows are skipped, so callers can pass conditional rows inline without filtering
        // them first.
        var content = new Avalonia.Controls.StackPanel { Spacing = 10 };
        foreach (var row in rows) if (row != null) content.Children.Add(row);

        var column = new Avalonia.Controls.StackPanel();
        if (header != null) column.Children.Add(Header(header));

        column.Children.Add(new Border
        {
            Background = Palette.Card,
            CornerRadius = new(8),
            Padding = new(12, 10),
            BorderBrush = Palette.Separator,
            BorderThickness = new(1),
            Child = content
        });

        // The footer goes into the outer column after the border, so it sits below the card rather
        // than inside it.
        if (footer != null)
        {
            column.Children.Add(new TextBlock
            {
                Text = footer,
                FontSize = 11.5,
                Foreground = Palette.SecondaryText,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(4, 6, 4, 0)
            });
        }
        return column;
    }

    /// <summary>
    /// One form row: the label on the left, its control at the right edge.
    /// </summary>
    public static Grid Row(string title, Control control)
    {
        // The star column gives the label whatever width the control leaves, so a long label wraps
        // instead of squeezing the control.
        var grid = new Grid { ColumnDefinitions = new("*,Auto") };
        grid.Children.Add(Label(title));
        // The control sits in the Auto column, so a stacked form ends neatly at the inset edge.
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>A bare two-column row: content on the left, the control at the right edge.</summary>
    public static Grid Row(Control left, Control right)
    {
        var grid = new Grid { ColumnDefinitions = new("*,Auto") };
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    // MARK: - Controls

    /// <summary>
    /// A slider bound two ways to the model: the value readout and slider track re-sync on every
    /// refresh.  `factor` keeps the formatting/storage split.
    /// </summary>
    public Control Slider(
        string title, Func<double> get, Action<double> set,
        double minimum, double maximum, string format, double factor = 1, Func<bool>? enabled = null)
    {
        // The "tnum" feature asks for tabular figures, so the readout keeps a steady width as its
        // digits change.
        var value = new TextBlock
        {
            Foreground = Palette.SecondaryText,
            FontFeatures = FontFeatureCollection.Parse("tnum")
        };
        var slider = new Avalonia.Controls.Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            Margin = new(0, -6, 0, -10)
        };
        // The initial value is clamped to the range; the refresher later assigns get() without
        // clamping.
        slider.Value = Math.Clamp(get(), minimum, maximum);
        // The readout updates on every change, refresher-driven ones included, but the setter runs
        // only for user moves. The model always receives the raw slider value, and factor scales
        // only the displayed number. For example, a 0…1 value of 0.4 with factor 100 and format
        // "%.0f%%" shows "40 %".
        slider.ValueChanged += (_, e) =>
        {
            value.Text = Format(format, e.NewValue * factor);
            if (!_updating) set(e.NewValue);
        };
        OnRefresh(() =>
        {
            var mine = get();
            // The 1e-9 tolerance skips reassigning a value that differs only by rounding.
            if (Math.Abs(slider.Value - mine) > 1e-9) slider.Value = mine;
            value.Text = Format(format, mine * factor);
            // Enabled state is managed only when a predicate was given; otherwise the slider keeps
            // its current IsEnabled.
            if (enabled != null) slider.IsEnabled = enabled();
        });
        return new Avalonia.Controls.StackPanel { Children = { Row(title, value), slider } };
    }

    /// <summary>
    /// A speed control: "Slow ——— I ——— Fast" in one row under its label — the end captions
    /// bracket the 0…1 track at any panel width.  "Slow" sits at the minimum, "Fast" at the maximum.
    /// </summary>
    public Control SpeedSlider(
        string title, string slow, string fast, Func<double> get, Action<double> set, Func<bool>? enabled = null)
    {
        var slider = new Avalonia.Controls.Slider
        {
            Minimum = 0,
            Maximum = 1,
            Margin = new(0, -6, 0, -10)
        };
        // The track is fixed to 0…1, so get and set work in that normalized range.
        slider.Value = Math.Clamp(get(), 0, 1);
        slider.ValueChanged += (_, e) => { if (!_updating) set(e.NewValue); };
        OnRefresh(() =>
        {
            if (Math.Abs(slider.Value - get()) > 1e-9) slider.Value = get();
            if (enabled != null) slider.IsEnabled = enabled();
        });

        // Auto columns size to the two captions and the star column gives the slider all the
        // remaining width.
        var track = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        var slowCaption = Caption(slow);
        slowCaption.VerticalAlignment = VerticalAlignment.Center;
        var fastCaption = Caption(fast);
        fastCaption.VerticalAlignment = VerticalAlignment.Center;
        track.Children.Add(slowCaption);
        Grid.SetColumn(slider, 1);
        track.Children.Add(slider);
        Grid.SetColumn(fastCaption, 2);
        track.Children.Add(fastCaption);
        return new StackPanel { Children = { Label(title), track } };
    }

    /// <summary>"40 %" and "0.4x" style readouts; any other format is a .NET number format.</summary>
    public static string Format(string format, double value) => format switch
    {
        "%.0f%%" => value.ToString("0", CultureInfo.CurrentUICulture) + " %",
        "%.1fx" => SpeedBadgeLook.Times(value),
        _ => value.ToString(format, CultureInfo.CurrentUICulture)
    };

    /// <summary>
    /// A two-way checkbox.  `help` is the hover explanation for a toggle whose label alone can't
    /// convey what it changes.
    /// </summary>
    public CheckBox Toggle(string title, Func<bool> get, Action<bool> set, string? help = null, Func<bool>? enabled = null)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }
        };
        if (help != null) ToolTip.SetTip(box, help);
        // An indeterminate (null) IsChecked is passed on as false.
        box.IsCheckedChanged += (_, _) => { if (!_updating) set(box.IsChecked ?? false); };
        OnRefresh(() =>
        {
            // This assignment raises IsCheckedChanged, which the `_updating` guard turns into a
            // no-op.
            box.IsChecked = get();
            if (enabled != null) box.IsEnabled = enabled();
        });
        return box;
    }

    /// <summary>
    /// A picker (combo box) over a fixed item list, every item's display name decoupled from the
    /// stored value.  `title` is optional: a form that labels the control itself passes none.
    /// </summary>
    public Control Picker<T>(string? title, IReadOnlyList<T> items, Func<T, string> name, Func<T> get, Action<T> set, Func<bool>? enabled = null)
    {
        // Display names are projected once at build time, so SelectedIndex is the only link back
        // to the items.
        var combo = new ComboBox { ItemsSource = items.Select(name).ToList(), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left };
        combo.SelectionChanged += (_, _) =>
        {
            // Out-of-range indexes are ignored rather than written to the model, including -1 when
            // nothing is selected.
            if (_updating || combo.SelectedIndex < 0 || combo.SelectedIndex >= items.Count) return;
            set(items[combo.SelectedIndex]);
        };
        OnRefresh(() =>
        {
            // IndexOf uses T's default equality; a model value that is not in items yields -1,
            // which clears the selection.
            var expected = items.ToList().IndexOf(get());
            if (combo.SelectedIndex != expected) combo.SelectedIndex = expected;
            if (enabled != null) combo.IsEnabled = enabled();
        });
        return title == null ? combo : Row(title, combo);
    }

    /// <summary>
    /// A segmented control: equal-width segments in one grid, so a flyout's own width doesn't
    /// wiggle while toggling between options of unequal length; the labels are fitted to the
    /// available width whenever the grid is resized.
    /// </summary>
    public Control Segmented<T>(IReadOnlyList<T> items, Func<T, string> name, Func<T> get, Action<T> set)
    {
        // One star column per item; FitSegments later replaces these weights.
        var panel = new Grid();
        var buttons = new List<ToggleButton>();
        var labels = new List<TextBlock>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i]; // capture a copy per iteration (closure capture)
            var label = new TextBlock { Text = name(item), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } ;
            var button = new ToggleButton
            {
                Content = label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new(4, 4),
                Margin = new(1, 0)
            };
            // The setter is skipped during a refresh, but Refresh always runs afterwards and
            // recomputes every button's checked state. This also re-checks a segment that the
            // ToggleButton unchecked itself when it was clicked a second time.
            button.Click += (_, _) => { if (!_updating) set(item); Refresh(); };
            panel.ColumnDefinitions.Add(new(1, GridUnitType.Star));
            Grid.SetColumn(button, i);
            buttons.Add(button);
            labels.Add(label);
            panel.Children.Add(button);
        }

        // The base font size is taken from the labels on the first resize and kept afterwards,
        // so shrinking never compounds across resizes.
        double size = 0;
        panel.SizeChanged += (_, _) =>
        {
            if (size <= 0 && labels.Count > 0) size = labels[0].FontSize;
            // Runs on every resize; FitSegments returns early while the panel still has no width.
            FitSegments(panel, buttons, labels, size);
        };

        // Checks exactly the segments equal to get() under T's default equality; if none matches,
        // every segment is unchecked.
        void sync()
        {
            for (int i = 0; i < items.Count; i++)
                buttons[i].IsChecked = EqualityComparer<T>.Default.Equals(items[i], get());
        }

        OnRefresh(sync);
        return panel;
    }

    /// <summary>A single-line or multi-line text field bound to the model.</summary>
    public TextBox Field(Func<string> get, Action<string> set, string? placeholder = null, bool multiline = false)
    {
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        if (multiline) box.MinHeight = 56;
        // The comparison with get() skips the setter when the text already matches the model; null
        // text is stored as an empty string.
        box.TextChanged += (_, _) => { if (!_updating && box.Text != get()) set(box.Text ?? ""); };
        OnRefresh(() =>
        {
            // Never write the text back while the user is typing in it.
            if (!box.IsFocused && box.Text != get()) box.Text = get();
        });
        return box;
    }

    /// <summary>
    /// Nine-point grid picker: one small swatch per point; clicking one anchors there (model
    /// updates), and the selected swatch is accent-colored.
    /// </summary>
    public Control PositionGrid(Func<(Horizontal, Vertical)> get, Action<Horizontal, Vertical> set)
    {
        var grid = new Grid
        {
            RowDefinitions = new("Auto,Auto,Auto"),
            ColumnDefinitions = new("Auto,Auto,Auto")
        };
        var cells = new List<(Border Swatch, Horizontal H, Vertical V)>();
        // Each enum value is cast to int and used directly as the grid row or column, so the
        // values index the three rows and three columns.
        foreach (var v in Enum.GetValues<Vertical>())
        {
            foreach (var h in Enum.GetValues<Horizontal>())
            {
                var swatch = new Border
                {
                    Width = 22,
                    Height = 14,
                    CornerRadius = new(3),
                    Margin = new(1.5),
                    Cursor = new(StandardCursorType.Hand)
                };
                // Writes straight to the model with no `_updating` check, then refreshes so the
                // accent moves to the clicked swatch at once.
                swatch.PointerPressed += (_, _) => { set(h, v); Refresh(); };
                Grid.SetRow(swatch, (int)v);
                Grid.SetColumn(swatch, (int)h);
                grid.Children.Add(swatch);
                cells.Add((swatch, h, v));
            }
        }
        OnRefresh(() =>
        {
            // Only the swatch matching both coordinates gets the accent; every other swatch gets
            // the track fill.
            var (h0, v0) = get();
            foreach (var cell in cells)
                cell.Swatch.Background = cell.H == h0 && cell.V == v0 ? Palette.Accent : Palette.Track;
        });
        return grid;
    }

    /// <summary>Predefined colors as checkable swatches, accent-ringed while selected.</summary>
    public Control Swatches(IReadOnlyList<RGBA> colors, Func<RGBA> get, Action<RGBA> set)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var rings = new List<(Ellipse Ring, RGBA Fill)>();
        foreach (var color in colors)
        {
            var swatch = new Ellipse
            {
                Width = 16,
                Height = 16,
                Fill = new SolidColorBrush(Avalonia(color))
            };
            // Every fill gets the same half-transparent grey outline, whatever its colour.
            swatch.Stroke = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128));
            swatch.StrokeThickness = 1;
            var ring = new Ellipse
            {
                Width = 22,
                Height = 22,
                StrokeThickness = 2.5
            };
            // The 22px host stacks the 22px ring under the centred 16px swatch, leaving a 3px gap
            // on each side, (22 − 16) / 2, for the 2.5px ring stroke.
            var host = new Panel
            {
                Width = 22,
                Height = 22,
                Cursor = new(StandardCursorType.Hand)
            };
            host.Children.Add(ring);
            host.Children.Add(swatch);
            // A transparent background makes the whole 22px square hit-testable, not just the
            // painted ellipses.
            host.Background = Brushes.Transparent;
            swatch.HorizontalAlignment = HorizontalAlignment.Center;
            swatch.VerticalAlignment = VerticalAlignment.Center;
            host.PointerPressed += (_, _) => { set(color); Refresh(); };
            rings.Add((ring, color));
            panel.Children.Add(host);
        }
        OnRefresh(() =>
        {
            var current = get();
            // Each preset is compared with the current colour using RGBA's ==; a null stroke hides
            // the ring of every preset that does not match.
            foreach (var (ring, fill) in rings)
                ring.Stroke = current == fill ? Palette.Accent : null;
        });
        return panel;
    }

    /// <summary>
    /// Converts 0…1 channels to bytes by rounding and passes them in alpha, red, green, blue order.
    /// For example, 0.5 × 255 = 127.5 rounds to even, giving 128.
    /// </summary>
    public static Avalonia.Media.Color Avalonia(RGBA c) => Color.FromArgb(
        (byte)Math.Round(c.Alpha * 255), (byte)Math.Round(c.Red * 255),
        (byte)Math.Round(c.Green * 255), (byte)Math.Round(c.Blue * 255));

    /// <summary>
    /// Reverses the conversion by dividing each byte by 255, in RGBA's red, green, blue, alpha
    /// order. A byte converted to RGBA and back rounds to the same byte.
    /// </summary>
    public static RGBA Rgba(Avalonia.Media.Color c) => new(c.R / 255d, c.G / 255d, c.B / 255d, c.A / 255d);

    public Control ColorWell(Func<RGBA> get, Action<RGBA> set, bool alpha = false)
    {
        // Alpha is both editable and visible only when the caller asks for it.
        var picker = new ColorPicker { IsAlphaEnabled = alpha, IsAlphaVisible = alpha, Width = 56 };
        picker.ColorChanged += (_, e) => { if (!_updating) set(Rgba(e.NewColor)); };
        OnRefresh(() =>
        {
            var newColor = Avalonia(get());
            // The colour is assigned only when the converted value differs, so an unchanged model
            // colour never re-sets the picker.
            if (picker.Color != newColor) picker.Color = newColor;
        });
        return picker;
    }

    // MARK: - Buttons and menus

    /// <summary>A labeled button, with an optional 14px icon beside the caption; `help` becomes its tooltip.</summary>
    public static Button Button(string text, Action click, string? glyph = null, string? help = null, bool accent = false)
    {
        // With a glyph, the content comes from Icons.Label at 14px; without one, it is a wrapping
        // text block.
        var button = new Button
        {
            Content = glyph != null ? Icons.Label(glyph, text, 14) as Control : new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap
            }
        };
        if (accent) button.Classes.Add("accent");
        if (help != null) ToolTip.SetTip(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A small icon-only button showing the UI's glyph.</summary>
    public static Button IconButton(string glyph, Action click, string help)
    {
        var button = new Button
        {
            Content = Icons.Make(glyph),
            Padding = new(5, 3),
            Background = Brushes.Transparent,
            BorderThickness = new(0)
        };
        ToolTip.SetTip(button, help);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A borderless accent-colored text link that runs `click`.</summary>
    public static Button Link(string text, Action click, IBrush? brush = null)
    {
        // A plain borderless button rather than a hyperlink, so it keeps a press action.
        // Without an explicit brush the label follows the themed Studio.Accent resource.
        var label = new TextBlock { Text = text };
        if (brush is not null)
            label.Foreground = brush;
        else
            Palette.Themed(label, TextBlock.ForegroundProperty, "Studio.Accent");
        var button = new Button
        {
            Content = label,
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            // Flush left: reads as a caption, not as a padded button.
            Padding = new(0),
            Cursor = new(StandardCursorType.Hand)
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A flyout button: the menu is anchored under it; "-" adds a separator and a
    /// <see cref="Checked"/> prefix renders a checked item.
    /// </summary>
    public static Button MenuButton(object content, IEnumerable<(string Item, Action? Action, bool IsEnabled)> items, string? help = null)
    {
        var button = new Button { Content = content };
        if (help != null) ToolTip.SetTip(button, help);
        var flyout = new MenuFlyout();
        foreach (var (item, action, isEnabled) in items)
        {
            // A "-" entry becomes a separator, and its action and enabled flag are ignored.
            if (item == "-") { flyout.Items.Add(new Separator()); continue; }
            // Ordinal prefix test: "✓ Fit" shows the header "Fit" as a checked radio item.
            var isChecked = item.StartsWith(Checked, StringComparison.Ordinal);
            // An item without an action is always disabled, whatever its flag says.
            var menuItem = new MenuItem
            {
                Header = isChecked ? item[Checked.Length..] : item,
                IsEnabled = isEnabled && action != null
            };
            if (isChecked)
            {
                menuItem.ToggleType = MenuItemToggleType.Radio;
                menuItem.IsChecked = true;
            }
            if (action != null) menuItem.Click += (_, _) => action();
            flyout.Items.Add(menuItem);
        }
        button.Flyout = MenuPlacement.DropDown(flyout, button);
        return button;
    }

    /// <summary>
    /// Fit the segmented controls.  When every segment fits at the widest natural label, the
    /// columns stay equal; when the labels fit only at their own widths, the spare room is shared
    /// out evenly; otherwise widths and font sizes shrink together (down to 60%) so no label clips.
    /// </summary>
    internal static void FitSegments(Grid panel, IReadOnlyList<ToggleButton> buttons, IReadOnlyList<TextBlock> labels, double size)
    {
        // Nothing happens before the panel has been laid out, or when there is no base size or no
        // label.
        double available = panel.Bounds.Width;
        if (available <= 0 || size <= 0 || labels.Count == 0) return;
        // Natural widths are measured at the base size rather than the labels' current, possibly
        // shrunken, font size, so every fit starts from the same numbers.
        var naturals = labels.Select(l => new FormattedText(
            l.Text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(l.FontFamily, l.FontStyle, l.FontWeight, l.FontStretch), size, null)
                .WidthIncludingTrailingWhitespace).ToList();
        // Chrome is each segment's non-text width: horizontal padding, border and margin plus a
        // 6px allowance. For Segmented's buttons that is 4 + 4 + 1 + 1 + 6 = 16px plus the border.
        var chrome = buttons.Select(b =>
            b.Padding.Left + b.Padding.Right + b.BorderThickness.Left + b.BorderThickness.Right
            + b.Margin.Left + b.Margin.Right + 6.0).ToList(); // + render-bounds safety width
        var needs = naturals.Zip(chrome, (w, c) => w + c).ToList();

        double scale = 1;
        List<double> widths;
        // Example with needs 40, 60 and 50: at 200px, 60 × 3 = 180 fits, so every column gets
        // weight 1. At 160px, 180 is too wide but the sum 150 fits, so the spare 10px is split
        // evenly, giving weights of about 43.3, 63.3 and 53.3.
        if (needs.Max() * needs.Count <= available)
        {
            // Every segment fits at the widest need: equal star columns.
            widths = needs.Select(_ => 1.0).ToList();
        }
        else if (needs.Sum() <= available)
            widths = needs.Select(n => n + (available - needs.Sum()) / needs.Count).ToList();
        else
        {
            // In this branch scale is always below 1. It is the width left after chrome divided by
            // the total natural text width, floored at 0.6. For example, naturals 24, 44 and 34
            // with 16px chrome each, at 120px: (120 − 48) / 102 ≈ 0.706.
            scale = Math.Max(0.6, (available - chrome.Sum()) / naturals.Sum());
            widths = naturals.Zip(chrome, (w, c) => w * scale + c).ToList();
        }

        for (int i = 0; i < labels.Count; i++)
        {
            // Weights are star values, so only their ratios matter; the 0.01 tolerance skips
            // reassigning widths that are effectively unchanged.
            if (Math.Abs(panel.ColumnDefinitions[i].Width.Value - widths[i]) > 0.01)
                panel.ColumnDefinitions[i].Width = new(widths[i], GridUnitType.Star);
            // Every label gets the same size, floored to one decimal; for example, a base of 14 ×
            // 0.706 = 9.884 becomes 9.8. Outside the shrink branch scale is 1, so the labels
            // return to the base size.
            double want = Math.Floor(size * scale * 10) / 10;
            if (Math.Abs(labels[i].FontSize - want) > 0.01) labels[i].FontSize = want;
        }
    }
}
