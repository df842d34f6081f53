/*
 * Two editor controls share one EditorModel: a version picker and a zoom area picker.
 * VersionPicker builds a card for each VideoFormat, where the checkbox adds or removes that format
 * from export and a left click on the card makes it the preview format. Every user change is
 * written to the model, and then Update copies model state back into all controls. ZoomAreaPicker
 * subscribes to model.Changed, decodes a frame at the moment the zoom finishes moving in, dims
 * everything outside the zoom area, and turns pointer drags into new focus points.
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

/// <summary>Picks which versions to export and which one the preview shows.</summary>
public sealed class VersionPicker : StackPanel
{
	readonly EditorModel _model;
	readonly Func<bool> _exporting;
	readonly List<(VideoFormat, Border, CheckBox)> _cards = [];
	readonly TextBlock _note;
	readonly CheckBox _follow;
	readonly TextBlock _safeArea;
	/// <summary>
	/// True while Update copies model state into the checkboxes, so their change handlers skip
	/// writing those values back into the model.
	/// </summary>
	bool _updating;

	public VersionPicker(EditorModel model, Func<bool> exporting)
	{
		_model = model;
		_exporting = exporting;
		Spacing = 6;
		Children.Add(new TextBlock { Text = Strings.Export_Versions, FontWeight = FontWeight.SemiBold, FontSize = 12 });
		var row = new UniformGrid { Rows = 1, Columns = 3 };
		// Cards are created in enum order, and Card records each one in _cards so Update can keep
		// them in step with the model.
		foreach (var format in Enum.GetValues<VideoFormat>())
			row.Children.Add(Card(format));
		Children.Add(row);
		_note = Note(Strings.Export_VersionsNote);
		Children.Add(_note);
		_follow = new CheckBox { Content = new TextBlock { Text = Strings.Export_FollowCursorAndZoom, TextWrapping = TextWrapping.Wrap } };
		_follow.IsCheckedChanged += (_, _) =>
		{
			// The handler writes only user edits, because Update sets the checked state while
			// _updating is true.
			if (!_updating) _model.Change(s => s.FrameFollows = _follow.IsChecked == true, true);
		};
		Children.Add(_follow);
		_safeArea = Note(Strings.Export_SafeAreaNote);
		Children.Add(_safeArea);
		// Update runs last because it reads _note, _follow and _safeArea, which must exist first.
		Update();
	}

	static TextBlock Note(string text) => new()
	{
		Text = text,
		FontSize = 11.5,
		Foreground = Palette.SecondaryText,
		TextWrapping = TextWrapping.Wrap
	};

	Border Card(VideoFormat format)
	{
		// Sets the outline icon's shape: wider than tall for Landscape, taller than wide for
		// Portrait, and square for every other format.
		var (width, height) = format switch
		{
			VideoFormat.Landscape => (24d, 14d),
			VideoFormat.Portrait => (11d, 19d),
			_ => (16d, 16d)
		};
		var frame = new Border
		{
			Width = width,
			Height = height,
			BorderThickness = new Thickness(1.5),
			CornerRadius = new CornerRadius(2),
			BorderBrush = Palette.SecondaryText,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		var box = new CheckBox
		{
			MinWidth = 0,
			Padding = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(box, Localization.Title(format));
		// Update runs afterwards so the box shows whatever ExportVersions holds once SetVersion
		// returns.
		box.IsCheckedChanged += (_, _) =>
		{
			if (_updating) return;
			_model.SetVersion(format, box.IsChecked == true);
			Update();
		};
		var head = new DockPanel { Height = 26 };
		DockPanel.SetDock(box, Dock.Left);
		head.Children.Add(box);
		head.Children.Add(new Panel { Children = { frame } });
		var title = new TextBlock
		{
			Text = Localization.Title(format),
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		var card = new Border
		{
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1.5),
			Padding = new Thickness(4, 2, 4, 5),
			Margin = new Thickness(2, 0),
			Background = Brushes.Transparent,
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = new StackPanel { Spacing = 2, Children = { head, title } }
		};
		ToolTip.SetTip(card, Localization.Title(format));
		// Only a left press picks the preview format, and this choice is separate from whether the
		// format is exported.
		card.PointerPressed += (_, e) =>
		{
			if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
			_model.ShownVersion = format;
			Update();
		};
		_cards.Add((format, card, box));
		return card;
	}

	/// <summary>Which version each card adds at export and which one the preview shows.</summary>
	internal IReadOnlyList<(VideoFormat Format, Border Card, CheckBox Box)> Cards => _cards;
	internal CheckBox Follow => _follow;

	public void Update()
	{
		_updating = true;
		try
		{
			var versions = _model.ExportVersions;
			var shown = _model.ShownVersion;
			// While an export runs, the checkboxes stay visible but cannot be changed.
			var exporting = _exporting();
			foreach (var (format, card, box) in _cards)
			{
				box.IsChecked = versions.Contains(format);
				box.IsEnabled = !exporting;
				var current = format == shown;
				card.BorderBrush = current ? Palette.Accent : Palette.Separator;
				card.Background = current ? new SolidColorBrush(Palette.AccentColor, 0.12) : Brushes.Transparent;
			}
			// following cursor and zoom is only offered while a framed version is shown
			var framed = VideoFormats.IsFramed(shown);
			_note.IsVisible = !framed;
			// The versions note and the follow and safe-area controls never show at the same time,
			// because framed decides between them.
			_follow.IsVisible = _safeArea.IsVisible = framed;
			_follow.IsChecked = _model.Style.FrameFollows;
			_follow.IsEnabled = !exporting;
		}
		finally
		{
			_updating = false;
		}
	}
}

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
			if (Math.Abs(moment - _moment) > 0.05)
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
			if (pixels is null) return;
			// The buffer is read as width×height premultiplied RGBA. The temporary SKImage is
			// disposed once it has been converted to a Bitmap.
			using var image = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), pixels);
			_image = Bitmaps.From(image);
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
