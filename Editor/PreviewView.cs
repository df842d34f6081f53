/*
 * The surface the editor's player draws on: it shows the player's last picture, as large as fits
 * and centred, in the shape of the version shown, and redraws when a new picture is posted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorveTra.Editor;

/// <summary>The editor's preview of the cut video.</summary>
public sealed class PreviewView : Control
{
    private readonly EditorModel _model;

    public PreviewView(EditorModel model)
    {
        _model = model;
        ClipToBounds = true;
        _model.Player.FrameChanged += InvalidateVisual;
    }

    /// <summary>Where the picture goes: the output's shape, fitted and centred.</summary>
    private Rect PictureRect
    {
        get
        {
            var size = _model.OutputSize;
            double scale = Math.Min(Bounds.Width / Math.Max(size.Width, 1), Bounds.Height / Math.Max(size.Height, 1));
            double width = size.Width * scale, height = size.Height * scale;
            return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
        }
    }

    public override void Render(DrawingContext context)
    {
        if (_model.Player.Frame is { } frame)
            context.DrawImage(frame, new Rect(frame.Size), PictureRect);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _model.Player.FrameChanged -= InvalidateVisual;
        base.OnDetachedFromVisualTree(e);
    }
}
