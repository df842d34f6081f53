/*
 * A small floating bar shows whether a recording is running or paused, its elapsed time, and
 * buttons that pause, resume or stop it through the RecordingController it is given. The
 * constructor builds the controls and subscribes Update to the controller's Changed event. The
 * closed handler removes that subscription, so the controller stops calling into a closed window.
 * Update reads IsPaused and Elapsed afresh on each call and rewrites every changing part of the
 * bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>
/// Small, undecorated, always on top. It holds what the picker cannot: the time, and
/// pause / stop for the time after the picker has gone away.
/// </summary>
public sealed class ControlBar : Window
{
	private readonly RecordingController _controller;
	private readonly TextBlock _status;
	private readonly TextBlock _time;
	private readonly Button _pause;
	private readonly Ellipse _dot;

	public ControlBar(RecordingController controller)
	{
		_controller = controller;

		Title = "TorveTra";
		WindowDecorations = WindowDecorations.None;
		Topmost = true;
		// The bar opens without taking keyboard focus.
		ShowActivated = false;
		ShowInTaskbar = false;
		CanResize = false;
		SizeToContent = SizeToContent.WidthAndHeight;
		Background = global::TorveTra.Foundation.Palette.Panel;

		_dot = new Ellipse
		{
			Width = 10, Height = 10, Fill = global::TorveTra.Foundation.Palette.Red,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
		// Tabular figures and a minimum width keep the clock the same width as its digits change,
		// so the bar does not resize every tick.
		_time = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontFeatures = FontFeatureCollection.Parse("tnum"),
			MinWidth = 44,
		};
		_pause = new Button { Padding = new Thickness(10, 4) };
		_pause.Click += (_, _) => controller.TogglePause();
		var stop = new Button { Content = global::TorveTra.Foundation.Icons.Label("\uF72B", TorveTra.Resources.Strings.Recording_Stop), Padding = new Thickness(10, 4) };
		stop.Classes.Add("accent");
		stop.Click += (_, _) => controller.Stop();

		Content = new Border
		{
			BorderBrush = global::TorveTra.Foundation.Palette.Separator,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(14, 8),
			Child = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 12,
				Children = { _dot, _status, _time, _pause, stop },
			},
		};

		controller.Changed += Update;
		Closed += (_, _) => controller.Changed -= Update;
		// Called once here so the bar shows the current state before the first Changed event
		// arrives.
		Update();

		Opened += (_, _) =>
		{
			// Centred across the top by default; it can be dragged aside after. ClientSize already fits
			// the content here, while Bounds still holds the default size until the next layout.
			var screen = Screens.Primary;
			if (screen is not null)
			{
				var area = screen.WorkingArea;
				// ClientSize is in device-independent units, so it is scaled to pixels first. With
				// a 1920-pixel-wide area at X 0, a 200-unit width and scaling 1.5, the width is
				// 300 px, giving X = 810 and Y = area.Y + 18.
				Position = new PixelPoint(
					area.X + (int)((area.Width - (int)(ClientSize.Width * screen.Scaling)) / 2),
					area.Y + (int)(12 * screen.Scaling));
			}
		};
		PointerPressed += (_, e) =>
		{
			if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
		};
	}

	private void Update()
	{
		var paused = _controller.IsPaused;
		_status.Text = paused ? TorveTra.Resources.Strings.Recording_Paused : TorveTra.Resources.Strings.Recording_Recording;
		// Dimming the red dot marks the paused state next to the label.
		_dot.Opacity = paused ? 0.35 : 1;
		_time.Text = global::TorveTra.Foundation.Localization.Clock(_controller.Elapsed);
		_pause.Content = global::TorveTra.Foundation.Icons.Label(
			paused ? "\uF662" : "\uF5A2",
			paused ? TorveTra.Resources.Strings.Recording_Resume : TorveTra.Resources.Strings.Recording_Pause);
	}
}
