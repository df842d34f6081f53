/*
 * A second copy of the zoom area picker in ZoomAreaPicker.cs: it subscribes to model.Changed, decodes
 * a frame at the moment the zoom finishes moving in, dims everything outside the zoom area, and turns
 * pointer drags into new focus points. The version picker that stood here is in VersionPicker.cs.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Editor;

/// <summary>The picture an auto zoom lands on, with the marker dragged over it.</summary>
public sealed class ZoomAreaPicker : Control
{
	readonly EditorModel _model;
	readonly Guid _zoom;
	Bitmap? _image;
	/// <summary>
	/// Null when no drag is active. During a drag it holds the pointer's offset from the area
	/// centre, as fractions of the image size.
	/// </summary>
	Size? _hold;
	double _moment = double.NaN;

	public ZoomAreaPicker(EditorModel model, Guid zoom)
	{
		_model = model;
		_zoom = zoom;
		Height = 160;
		Cursor = new Cursor(StandardCursorType.Hand);
		model.Changed += Refresh;
		// Unsubscribes on detach, so a removed picker stops reacting to model changes.
		DetachedFromVisualTree += (_, _) => model.Changed -= Refresh;
		Refresh();
	}

	ZoomEdit? Zoom => _model.ZoomItems.FirstOrDefault(z => z.Id == _zoom);

	/// <summary>Loads a frame once the zoom start or zoom length changes where it shows.</summary>
	void Refresh()
	{
		if (Zoom is { } zoom)
		{
			var transition = _model.Style.ZoomSettings.Transition;
			// The frame shown is where the zoom has finished moving in, capped at the zoom's
			// midpoint. With start 10, end 14 and transition 0.8 the moment is 10.8. With end 11
			// it is 10 + min(0.8, 0.5) = 10.5.
			var moment = zoom.Start + Math.Min(transition, (zoom.End - zoom.Start) / 2);
			// A new frame is decoded only when the moment moves by more than 0.05, which avoids a
			// decode for every tiny edit.
			if (double.IsNaN(_moment) || Math.Abs(moment - _moment) > 0.05)
			{
				_moment = moment;
				// The task is not awaited, because LoadAsync catches and logs its own errors.
				_ = LoadAsync(moment);
			}
		}
		InvalidateVisual();
	}

	async Task LoadAsync(double moment)
	{
		try
		{
			var master = await MasterInfo.ReadAsync(_model.File.VideoPath);
			// Width is capped at 640, and & ~1 clears the lowest bit to make it even, so 333
			// becomes 332. A 1920×1080 source gives 640 wide and 640·1080/1920 = 360 high.
			var width = Math.Min(640, master.Width) & ~1;
			// Height keeps the source aspect ratio, is made even, and is never below 2.
			var height = Math.Max(2, (int)((double)width * master.Height / master.Width) & ~1);
			// decoding stays off the UI thread
			var pixels = await Task.Run(() => VideoDecoder.Grab(master, moment, width, height));
			if (pixels is null || moment != _moment) return;
			// The buffer is read as width×height premultiplied RGBA. The temporary SKImage is
			// disposed once it has been converted to a Bitmap.
			using var image = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), pixels);
			var old = _image;
			_image = Bitmaps.From(image);
			old?.Dispose();
			InvalidateVisual();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log.Write(ex, "zoom area frame");
		}
	}

	/// <summary>Where the video fits in the control, source pixels scaled in.</summary>
	Rect ImageRect
	{
		get
		{
			var pixel = _model.Project.PixelSize;
			// Uniform scale with letterboxing. A 1920×1080 project in a 400×160 control scales by
			// min(0.208, 0.148) = 0.148, which gives 284.4×160, offset 57.8 from the left.
			var scale = Math.Min(Bounds.Width / Math.Max(pixel.Width, 1), Bounds.Height / Math.Max(pixel.Height, 1));
			var width = pixel.Width * scale;
			var height = pixel.Height * scale;
			return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
		}
	}

	/// <summary>The area the zoom frames, in control space.</summary>
	Rect? Area
	{
		get
		{
			if (Zoom is not { } zoom || _model.ZoomArea(zoom) is not { } area) return null;
			var image = ImageRect;
			// The zoom area is stored as fractions of the image, between 0 and 1, and is mapped
			// here onto the letterboxed image rectangle.
			return new Rect(image.X + area.X * image.Width, image.Y + area.Y * image.Height, area.Width * image.Width, area.Height * image.Height);
		}
	}

	public override void Render(DrawingContext context)
	{
		var image = ImageRect;
		// The clip keeps both the frame and the dimming inside the image's rounded corners.
		using (context.PushClip(new RoundedRect(image, 6)))
		{
			if (_image is not null) context.DrawImage(_image, image);
			else context.FillRectangle(Palette.Track, image);
			if (Area is { } area)
			{
				// the outside of the area darkens, so where the zoom is framed reads at a glance
				var outside = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(image), new RectangleGeometry(area));
				context.DrawGeometry(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), null, outside);
				context.DrawRectangle(null, new Pen(Brushes.White, 2), new RoundedRect(area, 3));
			}
		}
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		var image = ImageRect;
		var point = e.GetPosition(this);
		var norm = new Point((point.X - image.X) / Math.Max(image.Width, 1), (point.Y - image.Y) / Math.Max(image.Height, 1));
		// Pressing inside the area keeps the grab offset, so the area does not jump to the
		// pointer. Pressing outside uses a zero offset, so the area centres on the pointer.
		_hold = Area is { } area && area.Contains(point)
			? new Size(norm.X - (area.Center.X - image.X) / image.Width, norm.Y - (area.Center.Y - image.Y) / image.Height)
			: new Size(0, 0);
		// the whole drag is one undo step
		_model.MarkUndoBoundary();
		// Capturing the pointer keeps move events coming when the drag leaves the control.
		e.Pointer.Capture(this);
		Move(norm);
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		// Pointer moves with no press in progress are ignored.
		if (_hold is null) return;
		var image = ImageRect;
		var point = e.GetPosition(this);
		Move(new Point((point.X - image.X) / Math.Max(image.Width, 1), (point.Y - image.Y) / Math.Max(image.Height, 1)));
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		_hold = null;
		e.Pointer.Capture(null);
	}

	void Move(Point point)
	{
		if (Zoom is not { } zoom || _hold is not { } hold) return;
		// The new focus is the pointer minus the grab offset, with each coordinate clamped to the
		// range 0 to 1.
		_model.UpdateZoom(zoom with
		{
			Focus = new FocusPoint(Math.Clamp(point.X - hold.Width, 0, 1), Math.Clamp(point.Y - hold.Height, 0, 1))
		});
	}
}
