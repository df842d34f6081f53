using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using TorveTra.Foundation;
using Strings = TorveTra.Resources.Strings;

namespace TorveTra.Recording;

/// <summary>
/// Three, two, one in the middle of the screen, then the recording starts. Shown over
/// whatever the user will record, so it is a small undecorated window above everything.
/// Esc gives up.
/// </summary>
public sealed class Countdown : Window
{
	private readonly TextBlock _number;

	private Countdown()
	{
		WindowDecorations = WindowDecorations.None;
		Topmost = true;
		ShowInTaskbar = false;
		CanResize = false;
		Width = 180;
		Height = 180;
		TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
		Background = Brushes.Transparent;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		_number = new TextBlock
		{
			FontSize = 88,
			FontWeight = FontWeight.Bold,
			Foreground = Brushes.White,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};

		Content = new Border
		{
			Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 22)),
			CornerRadius = new CornerRadius(90),
			Child = _number,
		};

		KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
	}

	/// <summary>Counts down and returns true, or false if the user cancelled.</summary>
	public static async Task<bool> RunAsync(int seconds, CancellationToken cancel)
	{
		var window = new Countdown();
		var closed = false;
		window.Closed += (_, _) => closed = true;
		window.Show();
		try
		{
			for (var n = seconds; n > 0; n--)
			{
				window._number.Text = n.ToString(System.Globalization.CultureInfo.CurrentCulture);
				await Task.Delay(1000, cancel);
				if (closed) return false;
			}
			return true;
		}
		catch (TaskCanceledException) { return false; }
		finally { if (!closed) window.Close(); }
	}
}
