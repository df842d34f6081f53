/*
 * Draws one callout over a preview frame and lets the pointer place it. A press puts both
 * endpoints at the pressed spot, in 0–1 frame coordinates, and captures the pointer. While
 * dragging, point kinds move both endpoints together, while the other kinds move only B, so they
 * stretch from A. Every change redraws and raises Changed, and release ends the drag.
 */
using TorveTra.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>Preview frame for placing one callout: pressing sets the position, dragging moves a point or stretches a shape or arrow.</summary>
public sealed class CalloutCanvas : FrameCanvas
{
    private readonly Callout _callout;
    private bool _dragging;
    private Point _start;

    /// <summary>
    /// The frame shown is the later of the current time and 0.2 past the callout's start; for
    /// example, start 3.0 with current time 2.5 shows 3.2.
    /// </summary>
    public CalloutCanvas(EditorModel model, Callout callout) : base(model, Math.Max(callout.Start + 0.2, model.CurrentTime))
        => _callout = callout;

    protected override void DrawMarks(DrawingContext context)
    {
        // Kinds without their own colour draw in opaque white, and coloured kinds use the callout
        // colour with alpha forced to 1.
        var ink = Form.Avalonia(_callout.Kind.HasColor() ? _callout.Color.WithAlpha(1) : new RGBA(1, 1, 1, 1));
        var pen = new Pen(new SolidColorBrush(ink), 3);
        var pt = ToView(_callout.A.X, _callout.A.Y);
        var pb = ToView(_callout.B.X, _callout.B.Y);
        switch (_callout.Kind)
        {
            case CalloutKind.Box:
            case CalloutKind.Highlight:
            {
                // Building the rect from two corner points lets A and B be any opposite corners,
                // so dragging works in any direction.
                var rect = new Rect(pt, pb);
                context.DrawRectangle(new SolidColorBrush(ink, 0.12), pen, new RoundedRect(rect, 6));
                break;
            }
            case CalloutKind.Circle:
            {
                var rect = new Rect(pt, pb);
                // The ellipse fills the box spanned by A and B.
                context.DrawEllipse(null, pen, rect.Center, rect.Width / 2, rect.Height / 2);
                break;
            }
            case CalloutKind.Arrow:
                context.DrawLine(pen, pt, pb);
                // A filled dot marks the arrow's end at B.
                context.DrawEllipse(new SolidColorBrush(ink), null, pb, 6, 6);
                break;
            default:
            {
                // A text label centred on the point.
                var formatted = new FormattedText(_callout.Text.Length > 0 ? _callout.Text : " ", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface.Default, 14, new SolidColorBrush(Form.Avalonia(Contrast.Contrasting(_callout.Color))));
                // The pill is 24 wider than the text and 28 high, centred horizontally on A with
                // its top 14 above A; for example, text 40 wide at (100,50) gives x 68, y 36, size
                // 64 by 28.
                var pill = new Rect(pt.X - formatted.Width / 2 - 12, pt.Y - 12 - 2, formatted.Width + 24, 28);
                context.DrawRectangle(new SolidColorBrush(ink), null, new RoundedRect(pill, 14));
                context.DrawText(formatted, new Point(pill.X + 12, pill.Y + (pill.Height - formatted.Height) / 2));
                break;
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = Normalized(e.GetPosition(this));
        _start = p;
        _dragging = true;
        // Clamping keeps the point inside the frame even when the pointer is pressed outside it.
        var np = new FocusPoint(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));
        _callout.A = np;
        if (_callout.Kind.IsPoint())
        {
            _callout.B = np;
        }
        else
        {
            _callout.B = np;
        }

        // Capture keeps move events arriving after the pointer leaves the control, until release.
        e.Pointer.Capture(this);
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without a preceding press leave the callout unchanged.
        if (!_dragging)
        {
            return;
        }

        var p = Normalized(e.GetPosition(this));
        var np = new FocusPoint(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));
        if (_callout.Kind.IsPoint())
        {
            _callout.A = np;
            _callout.B = np;
        }
        else
        {
            _callout.B = np;
        }

        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    public event Action? Changed;
}
