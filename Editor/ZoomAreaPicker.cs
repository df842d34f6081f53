using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Linq;

namespace TorveTra.Editor;

/// <summary>The focus picker for one zoom: a still of the footage with its
/// portion marked; dragging moves where it sits.</summary>
public sealed class ZoomAreaPicker : Control
{
    private readonly EditorModel _model;
    private readonly Guid _zoom;
    private Bitmap? _image;
    private Size? _hold;

    /// <summary>The moment the still was taken, so it is remade only when the
    /// zoom has been moved past; none yet is infinitely far from any.</summary>
    private double _moment = double.NegativeInfinity;

    public ZoomAreaPicker(EditorModel model, Guid zoom)
    {
        _model = model;
        _zoom = zoom;
        Height = 160;
        Cursor = new Cursor(StandardCursorType.Hand);
        model.Changed += Refresh;
        DetachedFromVisualTree += (_, _) => model.Changed -= Refresh;
        Refresh();
    }

    private ZoomEdit? Zoom => _model.ZoomItems.FirstOrDefault(z => z.Id == _zoom);

    private void Refresh()
    {
        if (Zoom is { } zoom)
        {
            double beside = zoom.Start + Math.Min(_model.Style.ZoomSettings.Transition,
                (zoom.End - zoom.Start) / 2.0);
            if (Math.Abs(beside - _moment) > 0.05)
            {
                _moment = beside;
                _ = LoadAsync(beside);
            }
        }
        InvalidateVisual();
    }

    /// <summary>One frame of the footage while the area is chosen.</summary>
    private async System.Threading.Tasks.Task LoadAsync(double moment)
    {
        try
        {
            MasterInfo master = await MasterInfo.ReadAsync(_model.File.VideoPath);
            int width = Math.Min(640, master.Width) & ~1;
            int height = Math.Max(2, (int)(width * (double)master.Height / master.Width) & ~1);
            byte[]? pixels = await System.Threading.Tasks.Task.Run(()
                => VideoDecoder.Grab(master, moment, width, height));
            if (pixels == null || moment != _moment) return;
            using var frame = SkiaSharp.SKImage.FromPixelCopy(
                new(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul), pixels);
            _image?.Dispose();
            _image = Bitmaps.From(frame);
            InvalidateVisual();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Write(ex, "zoom area frame");
        }
    }

    /// <summary>Where the still is drawn within the control, so the area and the
    /// pointer line up with it.</summary>
    private Rect ImageRect
    {
        get
        {
            var size = _model.Project.PixelSize;
            double scale = Math.Min(Bounds.Width / Math.Max(size.Width, 1),
                Bounds.Height / Math.Max(size.Height, 1));
            double width = size.Width * scale, height = size.Height * scale;
            return new((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
        }
    }

    /// <summary>The portion of the footage the zoom shows now, in the drawing.</summary>
    private Rect? Area
    {
        get
        {
            RectD area;
            if (Zoom is { } zoom && _model.ZoomArea(zoom) is { } found) area = found;
            else return null;
            var image = ImageRect;
            return new(image.X + area.X * image.Width, image.Y + area.Y * image.Height,
                area.Width * image.Width, area.Height * image.Height);
        }
    }

    public override void Render(DrawingContext context)
    {
        var image = ImageRect;
        using var _ = context.PushClip(new RoundedRect(image, 6));
        if (_image is { } still)
            context.DrawImage(still, image);
        else context.FillRectangle(Palette.Track, image);
        if (Area is { } area)
        {
            var shown = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(image), new RectangleGeometry(area));
            context.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)), null, shown);
            context.DrawRectangle(null, new Pen(Brushes.White, 2), new RoundedRect(area, 3));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var image = ImageRect;
        var point = e.GetPosition(this);
        var fraction = new Point((point.X - image.X) / Math.Max(image.Width, 1),
            (point.Y - image.Y) / Math.Max(image.Height, 1));

        // Carry the pointer's offset from where the area is, so it does not
        // jump to it; clicking off to the side sends the area there.
        if (Area is { } area && area.Contains(point))
            _hold = new((fraction.X - (area.Center.X - image.X) / image.Width)
                      , (fraction.Y - (area.Center.Y - image.Y) / image.Height));
        else _hold = new(0, 0);
        _model.MarkUndoBoundary();
        e.Pointer.Capture(this);
        Move(fraction);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_hold is not { } hold) return;
        var image = ImageRect;
        var point = e.GetPosition(this);
        Move(new((point.X - image.X) / Math.Max(image.Width, 1),
            (point.Y - image.Y) / Math.Max(image.Height, 1)));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _hold = null;
        e.Pointer.Capture(null);
    }

    /// <summary>Where the zoom is focused, with its held point under the pointer.</summary>
    private void Move(Point point)
    {
        if (Zoom is not { } zoom || _hold is not { } hold) return;
        _model.UpdateZoom(zoom with
        {
            Focus = new FocusPoint(
                Math.Clamp(point.X - hold.Width, 0, 1),
                Math.Clamp(point.Y - hold.Height, 0, 1)),
        });
    }
}
