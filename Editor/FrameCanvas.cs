/*
 * Decodes one frame of the recording and draws it, scaled to fit and centred, with marks from a
 * subclass drawn over it. `Normalized` and `ToView` convert between view pixels and 0–1 fractions
 * of `ImageRect`. AreaCanvas uses these to let the pointer draw, move or resize a BlurRegion
 * rectangle in those fractions. Pressing picks the mode, each move rewrites the region and raises
 * `Changed`, and release ends the gesture. Loading is started without waiting, and `_wanted` makes
 * sure only the latest request is drawn.
 */
using TorveTra.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace TorveTra.Editor;

/// <summary>
/// Shows the recording at a single instant with editing shapes drawn over it,
/// so what is being edited is seen in place rather than as a number.
/// </summary>
public abstract class FrameCanvas : Control
{
    readonly EditorModel _model;
    Bitmap? _frame;

    protected EditorModel Model => _model;

    protected FrameCanvas(EditorModel model, double time)
    {
        _model = model;
        MinHeight = 340;
        Cursor = new Cursor(StandardCursorType.Cross);
        Load(time);
    }

    // The time last asked for; a frame decoded for an earlier request is dropped.
    double _wanted;

    /// <summary>Decodes the recording at <paramref name="time"/> and draws it once it is in.</summary>
    protected void Load(double time)
    {
        _wanted = time;
        // `LoadAsync` is not awaited; errors other than `OutOfMemoryException` are logged inside
        // it.
        _ = LoadAsync(time);
    }

    async Task LoadAsync(double time)
    {
        try
        {
            var master = await Media.MasterInfo.ReadAsync(_model.File.VideoPath);
            // The longest side is capped at 1600 and the frame is never enlarged. For 3840×2160
            // the scale is 0.4167, which gives 1600×900.
            var scale = Math.Min(1, 1600.0 / Math.Max(master.Width, master.Height));
            // `& ~1` clears the lowest bit so each side is even, and is at least 2. A computed
            // 1079 becomes 1078.
            var width = Math.Max(2, (int)(master.Width * scale) & ~1);
            var height = Math.Max(2, (int)(master.Height * scale) & ~1);
            // Decoding runs on the thread pool so the UI thread is not blocked.
            var pixels = await Task.Run(() => Media.VideoDecoder.Grab(master, time, width, height));
            // A newer `Load` call changes `_wanted`, so the result of an older decode is dropped
            // here.
            if (pixels is null || time != _wanted) return;
            // The pixels are read as premultiplied BGRA at the size asked for, and the `SKImage`
            // is disposed when the method returns.
            using var image = SKImage.FromPixelCopy(new SkiaSharp.SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), pixels);
            _frame = Bitmaps.From(image);
            InvalidateVisual();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Foundation.Log.Write(ex, "frame");
        }
    }

    /// <summary>The on-screen rectangle the frame occupies, preserving aspect.</summary>
    protected Rect ImageRect
    {
        get
        {
            var px = _model.Project.PixelSize;
            // This letterboxes the frame. For 800×400 bounds and a 1920×1080 project, the scale is
            // min(0.417, 0.370) = 0.370, giving 711×400 at x = 44.5. `Max(…, 1)` avoids dividing
            // by zero.
            var scale = Math.Min(Bounds.Width / Math.Max(px.Width, 1), Bounds.Height / Math.Max(px.Height, 1));
            var w = px.Width * scale;
            var h = px.Height * scale;
            return new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
        }
    }

    protected Point Normalized(Point p)
    {
        var r = ImageRect;
        // A point outside the image gives values below 0 or above 1.
        return new Point((p.X - r.X) / Math.Max(r.Width, 1), (p.Y - r.Y) / Math.Max(r.Height, 1));
    }

    protected Point ToView(double x, double y)
    {
        var r = ImageRect;
        return new Point(r.X + x * r.Width, r.Y + y * r.Height);
    }

    public override void Render(DrawingContext context)
    {
        // Alpha 217 of 255 gives a dark backdrop of about 85% opacity behind the frame and around
        // it.
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(217, 0, 0, 0)), null,
            new RoundedRect(new Rect(Bounds.Size), 8));
        if (_frame is not null) context.DrawImage(_frame, ImageRect);
        DrawMarks(context);
    }

    protected abstract void DrawMarks(DrawingContext context);
}

/// <summary>Picks the rectangle that is hidden, over the recording itself.</summary>
public sealed class AreaCanvas : FrameCanvas
{
    /// <summary>
    /// `Changed` is raised on each pointer move while a gesture is active.
    /// </summary>
    public event Action? Changed;
    readonly BlurRegion _region;
    Mode _mode;
    Point _anchor;

    // Where a Move grabbed the area, so dragging keeps the same point under the
    // cursor instead of snapping the area's corner to wherever it landed.
    Avalonia.Size _offset;

    public AreaCanvas(EditorModel model, BlurRegion region) : base(model, model.CurrentTime)
    {
        _region = region;
    }

    Rect Area => new(ToView(_region.X, _region.Y), ToView(_region.X + _region.Width, _region.Y + _region.Height));

    /// <summary>
    /// Corners are ordered so that index 3 − i is the diagonally opposite corner: 0 pairs with 3
    /// and 1 pairs with 2.
    /// </summary>
    Point[] Corners(Rect r) => [r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight];

    protected override void DrawMarks(DrawingContext context)
    {
        var rect = Area;
        var fill = new SolidColorBrush(Foundation.Palette.Amber, 0.25);
        var pen = new Pen(new SolidColorBrush(Foundation.Palette.Amber), 2, new DashStyle([3, 2], 0));
        context.DrawRectangle(fill, pen, new RoundedRect(rect, 4));
        foreach (var c in Corners(rect))
            context.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Foundation.Palette.Amber), 2), c, 6, 6);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var r = Area;
        var corners = Corners(r);
        // A corner is hit within 12 pixels on each axis, and the first match in order wins.
        var hit = Array.FindIndex(corners, c => Math.Abs(c.X - p.X) < 12 && Math.Abs(c.Y - p.Y) < 12);
        if (hit >= 0)
        {
            _mode = Mode.Resize;
            // The opposite corner becomes the fixed anchor, so a resize follows the same spanning
            // path as drawing.
            _anchor = Normalized(corners[3 - hit]);
        }
        else if (r.Contains(p))
        {
            _mode = Mode.Move;
            var n = Normalized(p);
            // If the region's X is 0.2 and the press is at 0.35, the offset is 0.15, and the
            // region keeps that distance while dragged.
            _offset = new Avalonia.Size(n.X - _region.X, n.Y - _region.Y);
        }
        else
        {
            _mode = Mode.Draw;
            // A press outside the area starts a new rectangle from this point.
            _anchor = Normalized(p);
        }
        // Capturing the pointer keeps move and release events coming when the pointer leaves the
        // control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_mode == Mode.None) return;
        var current = Normalized(e.GetPosition(this));
        if (_mode == Mode.Move)
        {
            // With a Width of 0.3, X stays within 0 to 0.7, so a moved area never leaves the
            // frame.
            _region.X = Math.Clamp(current.X - _offset.Width, 0, 1 - _region.Width);
            _region.Y = Math.Clamp(current.Y - _offset.Height, 0, 1 - _region.Height);
        }
        else
        {
            // Both Draw and Resize rebuild the rectangle from the anchor and the current point.
            var (x, y, w, h) = BlurRegion.Spanning(new PointD(_anchor.X, _anchor.Y), new PointD(current.X, current.Y));
            _region.X = x;
            _region.Y = y;
            _region.Width = w;
            _region.Height = h;
        }
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Moves after release are ignored until the next press.
        _mode = Mode.None;
        e.Pointer.Capture(null);
    }

    private enum Mode { None, Draw, Move, Resize }
}
