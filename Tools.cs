/*
 * The command-line modes that run without a window. Diagnose prints what recording, export and
 * captions need from this machine and whether each is there. Run carries out one tool named by
 * its first argument: --export a project through the Exporter, --render one frame of it through
 * the Compositor, --transcribe its captions through the Transcriber, --sample the sample project.
 * Each prints a usage line and returns 2 when its arguments are wrong, and 1 when it fails.
 */
using System.Globalization;
using SkiaSharp;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using TorveTra.Projects;
using TorveTra.Rendering;

namespace TorveTra;

/// <summary>What <c>--diagnose</c>, <c>--export</c>, <c>--render</c>, <c>--transcribe</c> and <c>--sample</c> do.</summary>
internal static class Tools
{
    /// <summary>Prints each need with ok or missing; non-zero when one is missing.</summary>
    public static int Diagnose()
    {
        var missing = 0;
        void Line(string need, bool there, string? detail = null)
        {
            if (!there) missing++;
            Console.WriteLine($"{(there ? "ok     " : "missing")}  {need}{(detail is null ? "" : "  (" + detail + ")")}");
        }

        Console.WriteLine("Recording");
        Line("GStreamer", GStreamer.IsAvailable);
        // The elements the recorder builds its pipeline from: the cast, an H.264 encoder, the
        // container, and the sound.
        if (GStreamer.IsAvailable)
        {
            Line("GStreamer pipewiresrc", GStreamer.Has("pipewiresrc"), "gstreamer1.0-pipewire");
            Line("GStreamer x264enc or openh264enc", GStreamer.First("x264enc", "openh264enc") is not null, "gstreamer1.0-plugins-ugly");
            Line("GStreamer matroskamux", GStreamer.Has("matroskamux"), "gstreamer1.0-plugins-good");
            Line("GStreamer pulsesrc", GStreamer.Has("pulsesrc"), "gstreamer1.0-pulseaudio");
            Line("GStreamer flacenc", GStreamer.Has("flacenc"), "gstreamer1.0-plugins-good");
        }
        // PipeWire's socket is in the session's runtime folder, under the remote's name.
        if ((Environment.GetEnvironmentVariable("PIPEWIRE_RUNTIME_DIR") ?? Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")) is { Length: > 0 } runtime)
        {
            string socket = Path.Combine(runtime, Environment.GetEnvironmentVariable("PIPEWIRE_REMOTE") ?? "pipewire-0");
            Line("PipeWire", File.Exists(socket), socket);
        }
        else
            Line("PipeWire", false, "no XDG_RUNTIME_DIR");
        Line("desktop portal ScreenCast", PortalCasts(), "org.freedesktop.portal.Desktop");

        Console.WriteLine("Export");
        Line("ffmpeg", FFmpeg.FFmpegPath is not null, FFmpeg.FFmpegPath);
        Line("ffprobe", FFmpeg.FFprobePath is not null, FFmpeg.FFprobePath);

        Console.WriteLine("Captions");
        Line("speech program whisper-cli", Transcriber.State == SpeechRecognition.Working, Transcriber.Program);
        var model = Transcriber.Chosen;
        Line("speech model " + model.Name, Transcriber.HasModel(model), Transcriber.ModelPath(model));

        return missing == 0 ? 0 : 1;
    }

    /// <summary>Whether the session bus has a portal that offers monitors to cast.</summary>
    private static bool PortalCasts()
    {
        try
        {
            Bus.ConnectAsync().GetAwaiter().GetResult();
            return ScreenCast.IsAvailableAsync().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>Runs the tool its first argument names.</summary>
    public static int Run(string[] args)
    {
        try
        {
            return args[0] switch
            {
                "--export" when args.Length is 2 or 3 && Directory.Exists(args[1]) =>
                    Export(args[1], args.Length == 3 ? args[2] : null).GetAwaiter().GetResult(),
                "--render" when args.Length == 4 && Directory.Exists(args[1])
                    && double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var time) =>
                    Render(args[1], time, args[3]).GetAwaiter().GetResult(),
                "--transcribe" when args.Length == 2 && Directory.Exists(args[1]) =>
                    Transcribe(args[1]).GetAwaiter().GetResult(),
                "--sample" when args.Length is 1 or 2 =>
                    Sample(args.Length == 2 ? args[1] : Preferences.Shared.ProjectsPath).GetAwaiter().GetResult(),
                _ => Usage(args[0]),
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static int Usage(string tool)
    {
        Console.Error.WriteLine("usage: torvetra " + tool switch
        {
            "--export" => "--export PROJECT [OUT.mp4|OUT.gif]",
            "--render" => "--render PROJECT TIME OUT.png",
            "--transcribe" => "--transcribe PROJECT",
            _ => "--sample [FOLDER]",
        });
        return 2;
    }

    /// <summary>Exports as the editor does; without OUT, into the export folder under the project's export name.</summary>
    private static async Task<int> Export(string package, string? target)
    {
        var file = ProjectStore.Load(package);
        var style = ProjectStore.LoadStyle(package);
        target ??= Path.Combine(Preferences.Shared.ExportPath,
            FileNaming.ExportName(file.Name, style.Destination, style.ResolvedOutput) + ".mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var exporter = new Exporter();
        int shown = -1;
        void Progress(double p)
        {
            // Whole percents only, so the terminal is not flooded.
            if ((int)(p * 100) is var percent && percent != shown) { shown = percent; Console.Write($"\r{percent}%"); }
        }
        if (target.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            await exporter.ExportGifAsync(file, ProjectStore.LoadPointer(package), style, target, Progress);
        else
            await exporter.ExportAsync(file, ProjectStore.LoadPointer(package), style, FrameRate(file.Project, style), target, Progress);
        Console.WriteLine("\r" + target);
        return 0;
    }

    /// <summary>The rate the editor exports at: the destination's, else the project's choice among the rates its footage allows.</summary>
    private static int FrameRate(Project project, ProjectStyle style) =>
        style.Destination.FrameRate()
        ?? FrameRates.Clamp(style.FrameRate, FrameRates.Standard.Where(r => r <= Math.Max(60, project.FramesPerSecond ?? 60)).ToList());

    /// <summary>Draws the output frame at TIME seconds of the edited video into a PNG.</summary>
    private static async Task<int> Render(string package, double time, string target)
    {
        var file = ProjectStore.Load(package);
        var style = ProjectStore.LoadStyle(package);
        var plan = RenderPlan.Make(file.Project, ProjectStore.LoadPointer(package), style, package, RenderPurpose.Export,
            FrameRate(file.Project, style), analysis: ProjectStore.LoadAudioAnalysis(package), soundSet: SoundLibrary.SetId);
        var master = await MasterInfo.ReadAsync(file.VideoPath);
        var pixels = VideoDecoder.Grab(master, plan.Edits.SourceTime(time), master.Width, master.Height)
            ?? throw new InvalidDataException("No frame at " + time.ToString(CultureInfo.InvariantCulture) + " s.");
        var info = new SKImageInfo(Math.Max(2, master.Width & ~1), Math.Max(2, master.Height & ~1), SKColorType.Bgra8888, SKAlphaType.Premul);
        using var source = SKImage.FromPixelCopy(info, pixels);
        var size = style.ResolvedOutput.Size();
        // The camera and a cut's held frame, as the export reads them.
        using var feed = Exporter.CameraFeed.Of(plan, (int)size.Width, (int)size.Height);
        using var camera = feed?.At(plan, time, plan.Edits.SourceTime(time));
        using var held = Exporter.Held(master, plan.TransitionAt(time), info.Width, info.Height);
        using var surface = SKSurface.Create(new SKImageInfo((int)size.Width, (int)size.Height));
        Compositor.Frame(surface.Canvas, time, source, plan, new SKSize((float)size.Width, (float)size.Height), camera, held);
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        await File.WriteAllBytesAsync(target, png.ToArray());
        Console.WriteLine(target);
        return 0;
    }

    /// <summary>Makes the project's captions, downloading the speech model first when it is missing, and saves them.</summary>
    private static async Task<int> Transcribe(string package)
    {
        if (Transcriber.State != SpeechRecognition.Working)
        {
            Console.Error.WriteLine(Transcriber.Notice(Transcriber.State) ?? Resources.Strings.Captions_NotInstalled);
            return 1;
        }
        var model = Transcriber.Chosen;
        if (!Transcriber.HasModel(model))
            await Transcriber.DownloadAsync(model, _ => { }, CancellationToken.None);
        var file = ProjectStore.Load(package);
        string language = Preferences.Shared.CaptionLanguage
            ?? CaptionLanguages.Match(AppLanguage.Current.Name, Transcriber.Languages) ?? "en";
        var words = await Transcriber.TranscribeAsync(file.VideoPath, file.Project.AudioSources ?? [], language, _ => { }, CancellationToken.None);
        var style = ProjectStore.LoadStyle(package);
        style.Captions = CaptionBuilder.Cues(words);
        style.ShowCaptions = true;
        ProjectStore.Save(style, package);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} captions", style.Captions.Count));
        return 0;
    }

    /// <summary>Makes the sample project under a free name in a folder and returns its path.</summary>
    internal static async Task<string> MakeSample(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, FileNaming.Unique(FileNaming.SafeName(Resources.Strings.Project_Sample), "torvetra",
            name => Directory.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, name))));
        await SampleProject.CreateAsync(Path.GetFileNameWithoutExtension(path), path);
        return path;
    }

    /// <summary>Makes the sample project in FOLDER and prints its path.</summary>
    private static async Task<int> Sample(string folder)
    {
        Console.WriteLine(await MakeSample(folder));
        return 0;
    }
}
