/*
 * Builds a borderless, link-styled button that shows a stroked mug icon next to a single line of
 * text and, when clicked, passes the current support address to the replaceable Open delegate.
 * Both public constructors set Foreground and then rely on the private one. That constructor binds
 * the icon strokes and the presented content to Foreground, so one colour reaches text and icon
 * alike. A custom template replaces the usual button chrome. Hovering underlines the text, and
 * assistive technology is told the control is a hyperlink.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using TorveTra.Settings;

namespace TorveTra.Foundation;

/// <summary>
/// The little coffee link: a mug and a line of text that open the support
/// page for the user's language.
/// </summary>
public sealed class CoffeeLink : Button
{
    /// <summary>
    /// The outline of the mug: its body, its handle and the heart on its side.
    /// </summary>
    public static readonly string[] MugPaths =
    [
        "M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z",
        "M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6",
        "M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z",
    ];

    /// <summary>
    /// Handed the page to show.
    /// </summary>
    public static Action<string> Open { get; set; } = TorveTra.Platform.FileManager.Open;

    /// <summary>
    /// The language is looked up on every read, so each click uses the language that is current at
    /// that moment, not the one from construction.
    /// </summary>
    public static string Address => TorveTra.Core.InstallationId.CoffeeAddress(Reviews.Language()).AbsoluteUri;

    /// <summary>
    /// Returning Button makes the control pick up styles written for Button instead of looking for
    /// styles keyed to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    private readonly TextBlock _text;

    /// <summary>
    /// Follows the named resource, so a theme change re-colours the link. A Color resource is
    /// wrapped in a solid brush, and any other kind of value gives null.
    /// </summary>
    public CoffeeLink(string text, string colourResource) : this(text)
        => Bind(ForegroundProperty, this.GetResourceObservable(colourResource, value => value switch
        {
            IBrush brush => brush,
            Color color => new SolidColorBrush(color),
            _ => null,
        }));

    /// <summary>
    /// A fixed brush that does not follow theme resources.
    /// </summary>
    public CoffeeLink(string text, IBrush colour) : this(text)
    {
        Foreground = colour;
    }

    private CoffeeLink(string text)
    {
        // The text stays on one line and ends in an ellipsis when the space is narrower than the
        // text.
        _text = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Normal, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, };

        // Children: icon, text.
        var mug = new global::Avalonia.Controls.Canvas { Width = 24, Height = 24, };

        // Each path string becomes its own unfilled outline on a 24 by 24 canvas, which is the
        // coordinate space the strings are drawn in.
        foreach (string point in MugPaths)
        {
            var plate = new global::Avalonia.Controls.Shapes.Path { Data = global::Avalonia.Media.Geometry.Parse(point), StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Fill = null, };
            // The stroke is bound to Foreground, so the mug always matches the text colour.
            plate[!global::Avalonia.Controls.Shapes.Shape.StrokeProperty] = this[!ForegroundProperty];
            mug.Children.Add(plate);
        }

        // The Viewbox scales the 24-unit drawing down to 16 pixels. The 8-pixel right margin is
        // the gap that WidthNeeded adds.
        var icon = new Viewbox { Width = 16, Height = 16, Stretch = global::Avalonia.Media.Stretch.Uniform, Child = mug, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, };
        var content = new DockPanel();
        // The icon docks left and the text, added last, fills the remaining width.
        DockPanel.SetDock(icon, global::Avalonia.Controls.Dock.Left);
        content.Children.Add(icon);
        content.Children.Add(_text);
        Content = content;

        // The transparent background keeps the whole area hit-testable for clicks and hover.
        // Content and Foreground are forwarded, so the text and the icon bindings still see the
        // link's colour.
        Template = new FuncControlTemplate<CoffeeLink>((link, _) => new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 2),
            Child = new global::Avalonia.Controls.Presenters.ContentPresenter
            {
                [!global::Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] = link[!ContentControl.ContentProperty],
                [!global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty] = link[!ForegroundProperty],
            },
        });

        // These reset the usual button padding, border and minimum height so the link sits like
        // inline text.
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        MinHeight = 0;
        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
        global::Avalonia.Automation.AutomationProperties.SetName(this, text);
        // Open is read at click time, so replacing it after construction still takes effect.
        Click += (_, _) => Open.Invoke(Address);
    }

    /// <summary>
    /// How wide the control is when nothing constrains it: the text's own
    /// measured width plus the icon, its gap and the margins.
    /// </summary>
    public double WidthNeeded
    {
        get
        {
            // Measuring with infinite space gives the text's natural width. For example, with zero
            // margins and text 80.3 wide, the result is ceil(16 + 8 + 80.3) = 105.
            _text.Measure(global::Avalonia.Size.Infinity);
            return Math.Ceiling(Margin.Left + 16 + 8 + _text.DesiredSize.Width + Margin.Right);
        }
    }

    /// <summary>
    /// Gives an empty string when the text block's text is null.
    /// </summary>
    public string Text => _text.Text ?? "";

    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Only hover changes are handled: the underline is on while the pointer is over the link
        // and off otherwise.
        if (change.Property == global::Avalonia.Input.InputElement.IsPointerOverProperty)
        {
            _text.TextDecorations = IsPointerOver ? TextDecorations.Underline : null;
        }
    }

    /// <summary>
    /// Reported to assistive technology as a hyperlink rather than a button.
    /// </summary>
    protected override global::Avalonia.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new LinkPeer(this);

    /// <summary>
    /// Keeps the button's invoke behaviour and changes only the reported control type.
    /// </summary>
    private sealed class LinkPeer : global::Avalonia.Automation.Peers.ButtonAutomationPeer
    {
        public LinkPeer(Button owner) : base(owner) { }
        protected override global::Avalonia.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => global::Avalonia.Automation.Peers.AutomationControlType.Hyperlink;
    }
}
