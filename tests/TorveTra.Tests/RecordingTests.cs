using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Projects;
using TorveTra.Recording;
using Xunit;

namespace TorveTra.Tests;

[Collection("Desktop session")]
public class RecordingTests(DesktopSession session)
{
    [Fact]
    public async Task ThePointerLogHoldsWhereTheCursorWent()
    {
        Assert.True(await PointerTracker.CanFollowAsync());
        var tracker = await PointerTracker.StartAsync(false, false);
        Assert.Equal("x11", tracker.Source);
        foreach (var (x, y) in new[] { (100, 120), (640, 360), (900, 50) })
        {
            session.Run("xdotool", "mousemove", $"{x}", $"{y}");
            await Task.Delay(150);
        }
        session.Run("xdotool", "click", "1");
        session.Run("xdotool", "click", "5");
        await Task.Delay(150);
        await tracker.DisposeAsync();

        foreach (var (x, y) in new[] { (100, 120), (640, 360), (900, 50) })
            Assert.Contains(tracker.Positions, p => p.X == x && p.Y == y);
        Assert.True(tracker.Positions.Zip(tracker.Positions.Skip(1)).All(p => p.First.Time <= p.Second.Time));
        Assert.Single(tracker.Clicks);
        Assert.Single(tracker.Scrolls);
        Assert.NotEmpty(tracker.Cursors);
        Assert.All(tracker.Cursors, c => Assert.Equal(c.Picture!.Width * c.Picture.Height * 4, c.Picture.Bgra.Length));
    }

    [Fact]
    public async Task APausedGateLeavesItsSpanOutOfTheFile()
    {
        var file = Path.Combine(Path.GetTempPath(), $"torvetra-gate-{Guid.NewGuid():N}.mkv");
        try
        {
            using (var pipeline = Pipeline.Parse("videotestsrc is-live=true ! video/x-raw,width=320,height=240,framerate=30/1 " +
                $"! identity name=gate0 silent=true ! jpegenc ! matroskamux ! filesink location={GStreamer.Quote(file)}", false))
            {
                using var gate = new PauseGate();
                gate.Attach(pipeline, ["gate0", "gate1"]);
                pipeline.Play();
                await pipeline.Playing.WaitAsync(TimeSpan.FromSeconds(10));
                var started = InputDevices.Now;
                ulong Running() => (ulong)((InputDevices.Now - pipeline.BaseTime / 1e9) * 1e9);
                await Task.Delay(1000);
                gate.Pause(Running());
                await Task.Delay(1500);
                gate.Resume(Running());
                await Task.Delay(1000);
                pipeline.SendEndOfStream();
                await pipeline.Ended.WaitAsync(TimeSpan.FromSeconds(10));
            }
            var (width, height, duration) = Probe(file);
            Assert.Equal((320, 240), (width, height));
            Assert.InRange(duration, 1.5, 2.6);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ARecordingThroughThePortalFollowsTheScreenAndLeavesItsPauseOut()
    {
        await Bus.ConnectAsync();
        session.Run("xdotool", "mousemove", "200", "200");
        var cast = await ScreenCast.OpenAsync(ScreenCast.Source.Monitor, true);
        // As long as a countdown runs between the cast's start and the recording's.
        await Task.Delay(3000);
        var pointer = await PointerTracker.StartAsync(false, false);
        var recorder = await Recorder.StartAsync(new RecordingOptions(ScreenCast.Source.Monitor, false, false, FrameRate: 30), cast, pointer);
        await Task.Delay(1500);
        recorder.Pause();
        await Task.Delay(1500);
        recorder.Resume();
        session.Run("xdotool", "mousemove", "900", "500");
        await Task.Delay(1500);
        var package = await recorder.StopAsync("Recording test");
        try
        {
            var file = Path.Combine(package, "recording.mkv");
            var (width, height, duration) = Probe(file);
            Assert.Equal((1280, 720), (width, height));
            Assert.InRange(duration, 2.4, 3.8);
            Assert.NotNull(ProjectStore.Load(package));
            // The cursor, drawn into the cast, moved between the two frames.
            Assert.True(Frame(file, 0.5).Zip(Frame(file, duration - 0.3)).Count(p => Math.Abs(p.First - p.Second) > 64) > 20);
        }
        finally { Directory.Delete(package, true); }
    }

    [Fact]
    public async Task ARecordingEndedAtQuitLandsInTheProjectsFolder()
    {
        await Bus.ConnectAsync();
        var folder = Preferences.Shared.ProjectsPath;
        var before = Directory.Exists(folder) ? Directory.GetDirectories(folder, "*.torvetra") : [];
        var cast = await ScreenCast.OpenAsync(ScreenCast.Source.Monitor, true);
        var recorder = await Recorder.StartAsync(new RecordingOptions(ScreenCast.Source.Monitor, false, false, FrameRate: 30),
            cast, await PointerTracker.StartAsync(false, false));
        await Task.Delay(1000);
        var controller = new RecordingController();
        typeof(RecordingController).GetField("_recorder", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(controller, recorder);
        controller.Abandon();
        var placed = Assert.Single(Directory.GetDirectories(folder, "*.torvetra").Except(before));
        try { Assert.NotNull(ProjectStore.Load(placed)); }
        finally { Directory.Delete(placed, true); }
    }

    [Fact]
    public async Task TheProblemCheckNamesAMissingElement()
    {
        await Bus.ConnectAsync();
        Assert.Null(await RecordingController.ProblemAsync());
        var registry = gst_registry_get();
        var feature = gst_registry_lookup_feature(registry, "pipewiresrc");
        gst_registry_remove_feature(registry, feature);
        try { Assert.Contains("pipewiresrc", await RecordingController.ProblemAsync()); }
        finally { gst_registry_add_feature(registry, feature); }
    }

    [DllImport("libgstreamer-1.0.so.0")] static extern IntPtr gst_registry_get();
    [DllImport("libgstreamer-1.0.so.0")] static extern IntPtr gst_registry_lookup_feature(IntPtr registry, string name);
    [DllImport("libgstreamer-1.0.so.0")] static extern void gst_registry_remove_feature(IntPtr registry, IntPtr feature);
    [DllImport("libgstreamer-1.0.so.0")] static extern bool gst_registry_add_feature(IntPtr registry, IntPtr feature);

    static byte[] Frame(string file, double seconds)
    {
        var start = new ProcessStartInfo("ffmpeg", ["-v", "error", "-ss", seconds.ToString(CultureInfo.InvariantCulture), "-i", file,
            "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "-"]) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        using var frame = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(frame);
        process.WaitForExit();
        return frame.ToArray();
    }

    internal static (int Width, int Height, double Duration) Probe(string file)
    {
        var start = new ProcessStartInfo("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries",
            "stream=width,height:format=duration", "-of", "default=noprint_wrappers=1", file])
        { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var fields = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        process.WaitForExit();
        return (int.Parse(fields["width"], CultureInfo.InvariantCulture), int.Parse(fields["height"], CultureInfo.InvariantCulture),
            double.Parse(fields["duration"], CultureInfo.InvariantCulture));
    }
}
