using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using Strings = TorveTra.Resources.Strings;

namespace TorveTra.Recording;

/// <summary>
/// One at a time. Owns the whole flow from the first button to a project in the editor,
/// and keeps the pieces that stay around while recording: the small control bar under the
/// picker and the tray icon for when the user has stepped away from the desktop.
/// </summary>
public sealed class RecordingController
{
	public static RecordingController Shared { get; } = new();

	public enum Phase
	{
		Idle, Choosing, Countdown, Recording, Saving,
	}

	public Phase State { get; private set; } = Phase.Idle;

	public event Action? Changed;

	public bool IsPaused => _recorder?.IsPaused ?? false;

	public double Elapsed => _recorder?.Elapsed ?? 0;

	private Recorder? _recorder;
	private ControlBar? _bar;
	private TrayIcon? _tray;
	private DispatcherTimer? _timer;
	private CancellationTokenSource? _countdown;

	/// <summary>What the machine lacks for recording, or null if nothing.</summary>
	public static async Task<string?> ProblemAsync()
	{
		if (!FFmpeg.IsAvailable) return Strings.Recording_NeedsFFmpeg;
		if (!GStreamer.IsAvailable) return Strings.Recording_NeedsGStreamer;
		if (!GStreamer.Has("pipewiresrc"))
			return string.Format(Strings.Recording_NeedsElement, "pipewiresrc (PipeWire's GStreamer plugin)");
		if (!GStreamer.Has("x264enc") && !GStreamer.Has("openh264enc"))
			return string.Format(Strings.Recording_NeedsElement, "x264enc (GStreamer ugly plugins)");
		if (!GStreamer.Has("matroskamux"))
			return string.Format(Strings.Recording_NeedsElement, "matroskamux (GStreamer good plugins)");
		try
		{
			if (!await ScreenCast.IsAvailableAsync()) return Strings.Recording_NeedsPortal;
		}
		catch (InvalidOperationException)
		{
			// No portal backend: headless X11, minimal window-manager sessions. Say what's
			// missing rather than the connection error it would become.
			return Strings.Recording_NeedsPortal;
		}
		return null;
	}

	public async void Start(ScreenCast.Source source)
	{
		if (State != Phase.Idle) return;
		var preferences = Preferences.Shared;

		if (await ProblemAsync() is { } problem)
		{
			await MessageDialog.ShowAsync(WindowHelpers.Active, problem, Strings.Recording_Title,
				MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		SetState(Phase.Choosing);
		ScreenCast? cast = null;
		PointerTracker? pointer = null;
		try
		{
			var cursorHandling = await PointerTracker.CanFollowAsync();
			cast = await ScreenCast.OpenAsync(source, !cursorHandling);
			var frameRate = FrameRateFor(cast);
			HideWindows();

			if (preferences.Countdown > 0)
			{
				SetState(Phase.Countdown);
				_countdown = new CancellationTokenSource();
				var ready = await Countdown.RunAsync(preferences.Countdown, _countdown.Token);
				_countdown = null;
				if (!ready)
				{
					await cast.DisposeAsync();
					SetState(Phase.Idle);
					ShowWindows();
					return;
				}
			}

			// The picker needs a moment to close before the first frame is captured.
			await Task.Delay(200);

			pointer = await PointerTracker.StartAsync(preferences.RecordTyping, preferences.RecordShortcuts);
			_recorder = await Recorder.StartAsync(
				new RecordingOptions(source, preferences.Microphone, preferences.SystemAudio,
					preferences.Camera, frameRate, preferences.MicrophoneDevice,
					preferences.CameraDevice, preferences.RecordTyping,
					preferences.RecordShortcuts),
				cast, pointer);
			_recorder.Ended += reason => Dispatcher.UIThread.Post(() => OnEnded(reason));
			cast.Closed += () => Dispatcher.UIThread.Post(() => OnEnded(null));

			SetState(Phase.Recording);
			ShowRecordingControls();
		}
		catch (Portal.CancelledException)
		{
			if (pointer is not null) await pointer.DisposeAsync();
			if (cast is not null) await cast.DisposeAsync();
			SetState(Phase.Idle);
			ShowWindows();
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			Log.Write(error, "recording");
			if (pointer is not null) await pointer.DisposeAsync();
			if (cast is not null) await cast.DisposeAsync();
			SetState(Phase.Idle);
			ShowWindows();
			await MessageDialog.ShowAsync(WindowHelpers.Active,
				string.Format(Strings.Recording_DidNotStart, error.Message),
				Strings.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>The frame rate set for the captured area's geometry, else the default set, else FrameRates.Default.</summary>
	private static int FrameRateFor(ScreenCast cast)
	{
		var rates = Preferences.Shared.DisplayFrameRates;
		var key = cast.Position is (var x, var y) && cast.Size is (var w, var h)
			? $"{w}x{h}+{x}+{y}"
			: "window";
		return rates.TryGetValue(key, out var fps) ? fps : rates.TryGetValue("default", out fps) ? fps : Core.FrameRates.Default;
	}

	public void TogglePause()
	{
		if (_recorder is null) return;
		if (_recorder.IsPaused) _recorder.Resume();
		else _recorder.Pause();
		Changed?.Invoke();
		UpdateTray();
	}

	/// <summary>
	/// Ends the recording and opens the result.
	/// </summary>
	public async void Stop()
	{
		if (State == Phase.Countdown)
		{
			_countdown?.Cancel();
			return;
		}
		if (State != Phase.Recording || _recorder is null) return;

		var recorder = _recorder;
		_recorder = null;
		SetState(Phase.Saving);
		HideRecordingControls();

		try
		{
			var path = await SaveAsync(recorder);
			SetState(Phase.Idle);
			ShowWindows();
			Home.HomeWindow.Reload();
			Editor.EditorWindow.Open(path);

			var skipped = new List<string>();
			if (recorder.Missing.Microphone) skipped.Add(Strings.Recording_NoMicrophone);
			if (recorder.Missing.SystemAudio) skipped.Add(Strings.Recording_NoSystemAudio);
			if (recorder.Missing.Camera) skipped.Add(Strings.Recording_NoCamera);
			if (skipped.Count > 0)
			{
				await MessageDialog.ShowAsync(WindowHelpers.Active, string.Join("\n\n", skipped),
					Strings.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			Log.Write(error, "saving the recording");
			SetState(Phase.Idle);
			ShowWindows();
			await MessageDialog.ShowAsync(WindowHelpers.Active,
				string.Format(Strings.Recording_NotSaved, error.Message),
				Strings.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>Ends the recording and places its project in the projects folder.</summary>
	private static async Task<string> SaveAsync(Recorder recorder)
	{
		var name = Core.Project.DefaultName(DateTime.Now);
		// Straight into the library: the user will lose track of it otherwise.
		return Projects.ProjectStore.Place(await recorder.StopAsync(name), name, "torvetra", Preferences.Shared.ProjectsPath);
	}

	private async void OnEnded(string? reason)
	{
		if (State != Phase.Recording) return;
		Stop();
		await MessageDialog.ShowAsync(WindowHelpers.Active,
			reason is null ? Strings.Recording_EndedByDesktop : string.Format(Strings.Recording_Failed, reason),
			Strings.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Information);
	}

	/// <summary>Stops a recording in progress and places its project as Stop does.</summary>
	public void Abandon()
	{
		_countdown?.Cancel();
		var recorder = _recorder;
		if (recorder is not null)
		{
			_recorder = null;
			// Off the UI thread: the recorder's continuations would otherwise wait for the thread
			// this blocks.
			try { Task.Run(() => SaveAsync(recorder)).GetAwaiter().GetResult(); }
			catch (Exception error) when (error is not OutOfMemoryException)
			{ Log.Write(error, "stopping at quit"); }
		}
		HideRecordingControls();
	}

	private void SetState(Phase phase)
	{
		State = phase;
		Changed?.Invoke();
	}

	// The owner window stays open under the picker and under the recording, so without
	// this it is right there in the first frame and in everything after it.
	private readonly List<Window> _hidden = new();

	private void HideWindows()
	{
		if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime
			{ } lifetime) return;
		foreach (var window in lifetime.Windows.Where(w =>
			w.IsVisible && w is not ControlBar && w is not Countdown).ToList())
		{
			window.WindowState = WindowState.Minimized;
			_hidden.Add(window);
		}
	}

	private void ShowWindows()
	{
		foreach (var window in _hidden)
		{
			window.WindowState = WindowState.Normal;
		}
		_hidden.Clear();
	}

	// --- While recording ---

	private void ShowRecordingControls()
	{
		if (!Preferences.Shared.HideControlBar)
		{
			_bar = new ControlBar(this);
			_bar.Show();
		}
		if (_tray is null)
		{
			if (Avalonia.Application.Current is { } app)
			{
				_tray = new TrayIcon
				{
					Icon = new WindowIcon(RecordingIcon()),
					IsVisible = true,
				};
				_tray.Clicked += (_, _) => Stop();
				TrayIcon.SetIcons(app, [_tray]);
			}
		}
		UpdateTray();
		_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
			(_, _) => { Changed?.Invoke(); UpdateTray(); });
		_timer.Start();
	}

	private void UpdateTray()
	{
		if (_tray is null) return;
		_tray.ToolTipText = string.Format(
			IsPaused ? Strings.Recording_TrayPaused : Strings.Recording_TrayRecording,
			Localization.Clock(Elapsed));
		var menu = new NativeMenu();
		var pause = new NativeMenuItem(IsPaused ? Strings.Recording_Resume : Strings.Recording_Pause);
		pause.Click += (_, _) => TogglePause();
		var stop = new NativeMenuItem(Strings.Recording_Stop);
		stop.Click += (_, _) => Stop();
		menu.Items.Add(stop);
		menu.Items.Add(pause);
		_tray.Menu = menu;
	}

	private void HideRecordingControls()
	{
		_timer?.Stop();
		_timer = null;
		_bar?.Close();
		_bar = null;
		if (_tray is not null) { _tray.IsVisible = false; _tray.Dispose(); _tray = null; }
	}

	/// <summary>Platform-independent draw, so nothing here ships as an asset.</summary>
	private static Bitmap RecordingIcon()
	{
		var target = new RenderTargetBitmap(new PixelSize(64, 64));
		using var dc = target.CreateDrawingContext();
		dc.DrawEllipse(Brushes.White, null, new Rect(4, 4, 56, 56));
		dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(232, 17, 35)), null, new Rect(10, 10, 44, 44));
		dc.DrawRectangle(Brushes.White, null, new Rect(24, 24, 16, 16));
		return target;
	}
}
