/*
 * Builds a sample project folder from synthetic footage. Each video frame is drawn with SkiaSharp
 * straight into a reused BGRA byte buffer, which is then piped into an FFmpeg process on standard
 * input. The Stops table drives three things: Pointer interpolates the pointer position between
 * its waypoints, DrawFrame highlights the clicked targets, and CreateAsync samples the same path
 * and clicks into the pointer log, so the recording and the log agree. CreateAsync writes both
 * clips first, then saves the pointer log, style and project, and writes the thumbnail last.
 */
using System.Diagnostics;
using TorveTra.Core;
using TorveTra.Media;
using TorveTra.Rendering;
using SkiaSharp;

namespace TorveTra.Projects;

/// <summary>
/// Fabricates a sample project from synthetic footage.
/// </summary>
public static partial class SampleProject
{
    /// <summary>
    /// Pixels per point: 1440x900 points times 1.5 gives 2160x1350 pixel frames.
    /// </summary>
    const float Scale = 1.5f;
    /// <summary>
    /// At 60 fps this makes the screencast (int)(9.0 * 60) = 540 frames long.
    /// </summary>
    public const double Duration = 9.0;
    const int Fps = 60;

    /// <summary>The name the screencast keystrokes produce.</summary>
    const string Typed = "Launch plan";

    /// <summary>When each character of <see cref="Typed"/> lands during the screencast.</summary>
    static double[] KeyTimes => [.. Enumerable.Range(0, Typed.Length).Select(i => 1.75 + i * 0.11 + (i % 3 == 0 ? 0.03 : 0.0))];

    /// <summary>When Return is pressed, after the pause at the end of the name.</summary>
    static double ReturnTime => 1.75 + Typed.Length * 0.11 + 0.25;

    /// <summary>A waypoint of the pointer, with an optional click and the target it lands on.</summary>
    sealed record Stop(double Time, SKPoint Point, double? Click = null, SKRect? Target = null);

    /// <summary>
    /// Logical size of the recorded area in points; the pointer log divides by it, so the first
    /// stop (720, 520) logs as (0.5, about 0.578).
    /// </summary>
    static readonly SKSize Points = new(1440, 900);
    static readonly SKRect Window = SKRect.Create(150, 90, 1140, 740);
    static readonly SKRect NamePanel = SKRect.Create(904, 158, 256, 96);

    /// <summary>
    /// Times must ascend, because Pointer finds the current segment with FindIndex. Each click
    /// comes 0.25 s after the pointer arrives at its stop.
    /// </summary>
    static readonly Stop[] Stops =
    [
        new(0.0, new(720, 520)),
        new(1.2, new(1112, 130), 1.45, SKRect.Create(1070, 113, 84, 34)),
        new(3.1, new(470, 330), 3.35, SKRect.Create(400, 250, 240, 150)),
        new(5.0, new(1010, 640), 5.25, SKRect.Create(940, 590, 240, 150)),
        new(6.7, new(1212, 130), 6.95, SKRect.Create(1166, 113, 94, 34)),
        new(9.0, new(1180, 300)),
    ];

    /// <summary>
    /// Returns the folder it was given. Progress covers only the screencast render, and a null
    /// callback is replaced by a no-op.
    /// </summary>
    public static async Task<string> CreateAsync(string name, string folder, Action<double>? progress = null)
    {
        // Has no effect if the folder already exists.
        Directory.CreateDirectory(folder);
        await WriteVideoAsync(Path.Combine(folder, "screencast.mp4"), progress ?? (_ => { }));
        // The camera clip spans the same Duration as the screencast, which matches CameraLead
        // being 0 below.
        await WriteCameraAsync(Path.Combine(folder, "camera.mp4"), Duration);
        // The pointer is logged as the recorder logs it: fractions of the recorded area, 30 times a second.
        var pointer = new PointerLog
        {
            Samples = [.. Enumerable.Range(0, (int)(Duration * 30) + 1).Select(i => Pointer(i / 30.0)).Select((p, i) => new PointerSample(i / 30.0, p.X / Points.Width, p.Y / Points.Height))],
            Clicks = [.. Stops.Where(s => s.Click is not null).Select(s => new Click(s.Click!.Value, s.Point.X / Points.Width, s.Point.Y / Points.Height))],
            Keys = KeyTimes.Select(t => new KeyPress(t, KeyKind.Letter)).Append(new KeyPress(ReturnTime, KeyKind.ReturnKey)).OrderBy(k => k.Time).ToList(),
        };
        // PixelWidth and PixelHeight use the same truncating formula as WriteVideoAsync, so the
        // project declares the 2160x1350 size actually encoded.
        var project = new Project
        {
            Name = name, SourceKind = SourceKind.Display, SourceName = "Display", Duration = Duration,
            PixelWidth = (int)(Points.Width * Scale), PixelHeight = (int)(Points.Height * Scale), Scale = Scale,
            AudioSources = [], FramesPerSecond = Fps, VideoFile = "screencast.mp4", CameraFile = "camera.mp4", CameraLead = 0,
        };
        var style = new ProjectStyle
        {
            BackgroundKind = BackgroundKind.Gradient, Gradient = 2, Padding = 0.06, CornerRadius = 0.5, Shadow = 0.45,
            ShowCamera = true, CameraShape = CameraShape.Circle, CameraSize = 0.26, CameraMirror = true,
        };
        // The span from 2.75 s to 6.55 s covers the clicks at 3.35 s and 5.25 s.
        style.Edits.Remove(new Span(2.75, 6.55), Duration);
        // All three files go into the same folder before the thumbnail is written for the project.
        ProjectStore.Save(pointer, folder);
        ProjectStore.Save(style, folder);
        ProjectStore.Save(project, folder);
        await ProjectStore.WriteThumbnailAsync(folder, project);
        return folder;
    }

    /// <summary>
    /// Between two stops, the pointer holds for 0.6 s after a clicking stop before it eases on. For
    /// example, between 1.2 s and 3.1 s, the eased input at 2.45 s is (2.45 - 1.2 - 0.6) / (3.1 -
    /// 1.2 - 0.6) = 0.5.
    /// </summary>
    static SKPoint Pointer(double time)
    {
        // After a click the pointer rests briefly, then eases on to the next waypoint.
        var first = Array.FindIndex(Stops, s => s.Time >= time);
        // A first index of 0 means time is at or before 0, and -1 means time is past the last stop
        // at 9.0 s; both cases yield the starting point.
        if (first <= 0)
        {
            return Stops[0].Point;
        }
        var a = Stops[first - 1];
        var b = Stops[first];
        // Pulling hold into both the numerator and the denominator keeps the eased span ending
        // exactly at b.Time.
        var hold = a.Click is null ? 0.0 : 0.6;
        var u = (float)Easing.Smoother((time - a.Time - hold) / (b.Time - a.Time - hold));
        // Linear interpolation by the eased fraction u, done separately on each axis.
        return new(a.Point.X + (b.Point.X - a.Point.X) * u, a.Point.Y + (b.Point.Y - a.Point.Y) * u);
    }

    /// <summary>
    /// Opens FFmpeg accepting rawvideo BGRA on standard input.
    /// </summary>
    static Process Encoder(string path, int width, int height, int fps)
    {
        // Falls back to an executable named ffmpeg, resolved by the system search path.
        var info = new ProcessStartInfo(FFmpeg.FFmpegPath ?? "ffmpeg")
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // The encoder name decides every codec-specific branch below.
        var (encoder, _) = Exporter.Encoder(VideoCodec.H264);
        // Hardware encoders need their device created before the input that uploads to it, or the
        // upload has nothing to attach to.
        List<string> arguments = ["-hide_banner", "-v", "error", "-y"];
        if (VideoEncoders.IsVaapi(encoder))
        {
            arguments.AddRange(["-vaapi_device", "/dev/dri/renderD128"]);
        }
        // Frames are read as raw BGRA from standard input, so the size and rate given here must
        // match the buffers the callers write.
        arguments.AddRange(["-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{width}x{height}", "-r", $"{fps}", "-i", "-"]);
        // Converts the BGRA input to nv12 and uploads it to the device opened earlier, for the
        // VAAPI encoder.
        if (VideoEncoders.IsVaapi(encoder))
        {
            arguments.AddRange(["-vf", "format=nv12,hwupload"]);
        }
        arguments.AddRange(["-c:v", encoder]);
        // Quality came from libx264's CRF, and CRF means nothing to the others, so they get a
        // fixed bitrate instead.
        if (encoder == "libx264")
        {
            arguments.AddRange(["-preset", "veryfast", "-crf", "14", "-pix_fmt", "yuv420p"]);
        }
        else
        {
            // Other encoders get a 24,000,000 bit-per-second target.
            arguments.AddRange(VideoEncoders.QualityArguments(encoder, 24_000_000L, false));
        }
        // A group size equal to fps gives one keyframe per second. The output path must come last.
        arguments.AddRange(["-g", $"{fps}", path]);
        foreach (var argument in arguments)
        {
            // ArgumentList passes each argument separately, so no quoting is needed for paths with
            // spaces.
            info.ArgumentList.Add(argument);
        }
        var process = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg did not start");
        // Drained rather than ignored. A filled pipe blocks FFmpeg.
        _ = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        return process;
    }

    /// <summary>
    /// Renders the screencast frame by frame, reporting the fraction written.
    /// </summary>
    static async Task WriteVideoAsync(string path, Action<double> progress)
    {
        // With the constants above this gives 540 frames of 2160x1350, each buffer 2160 * 1350 * 4
        // = 11,664,000 bytes.
        var frames = (int)(Duration * Fps);
        var width = (int)(Points.Width * Scale);
        var height = (int)(Points.Height * Scale);
        using var encoder = Encoder(path, width, height, Fps);
        var stream = encoder.StandardInput.BaseStream;
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var buffer = new byte[info.BytesSize];
        for (var frame = 0; frame < frames; frame++)
        {
            var time = (double)frame / Fps;
            // The surface wraps the pinned buffer, so drawing lands directly in the bytes written
            // below. The surface is disposed before the pin is released, and the buffer is reused
            // every frame.
            unsafe
            {
                fixed (byte* data = buffer)
                using (var surface = SKSurface.Create(info, (nint)data, info.RowBytes))
                {
                    var canvas = surface.Canvas;
                    // Scaling lets the drawing code work in points while the output is in pixels.
                    canvas.Scale(Scale);
                    DrawFrame(canvas, time);
                    // Flushing makes sure pending drawing is in the buffer before it is sent.
                    canvas.Flush();
                }
            }
            await stream.WriteAsync(buffer);
            // The fraction reaches exactly 1.0 after the last frame.
            progress((double)(frame + 1) / frames);
        }
        // Closing standard input ends FFmpeg's input so it can finish the file and exit.
        stream.Close();
        await encoder.WaitForExitAsync();
        if (encoder.ExitCode != 0)
        {
            throw new InvalidOperationException($"ffmpeg exited with code {encoder.ExitCode} writing {path}");
        }
    }

    /// <summary>
    /// A synthetic webcam clip: a figure before a warm backdrop, swaying slowly.
    /// </summary>
    static async Task WriteCameraAsync(string path, double duration)
    {
        // Fixed 1280x720 at 30 fps, so 9 s yields 270 frames regardless of the screencast rate.
        const int fps = 30;
        using var encoder = Encoder(path, 1280, 720, fps);
        var stream = encoder.StandardInput.BaseStream;
        var info = new SKImageInfo(1280, 720, SKColorType.Bgra8888, SKAlphaType.Premul);
        var buffer = new byte[info.BytesSize];
        using var background = new SKPaint { Shader = SKShader.CreateLinearGradient(new(0, 0), new(0, 720), [SKColor.Parse("#E9C9A0"), SKColor.Parse("#B98A62")], SKShaderTileMode.Clamp) };
        using var wall = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#2F3A4F") };
        using var face = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#E8B48F") };
        using var hair = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#3B2A20") };
        using var tag = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, 230) };
        var caption = new SKFont(Fonts.Typeface(null, 700), 72);
        for (var frame = 0; frame < (int)(duration * fps); frame++)
        {
            var time = (double)frame / fps;
            // A slow head movement, so the camera is visibly live rather than a still.
            var shift = (float)(Math.Sin(time * 2.4) * 10);
            unsafe
            {
                fixed (byte* data = buffer)
                using (var surface = SKSurface.Create(info, (nint)data, info.RowBytes))
                {
                    var canvas = surface.Canvas;
                    canvas.DrawRect(SKRect.Create(1280, 720), background);
                    canvas.DrawOval(SKRect.Create(390, 460, 500, 520), wall);
                    // Only the face and hair follow the shift; the body oval stays still.
                    canvas.DrawOval(SKRect.Create(520, 180 - shift, 240, 290), face);
                    canvas.DrawOval(SKRect.Create(510, 150 - shift, 260, 140), hair);
                    canvas.DrawText("CAM", 40, 90, caption, tag);
                    canvas.Flush();
                }
            }
            await stream.WriteAsync(buffer);
        }
        stream.Close();
        await encoder.WaitForExitAsync();
        if (encoder.ExitCode != 0)
        {
            throw new InvalidOperationException($"ffmpeg exited with code {encoder.ExitCode} writing {path}");
        }
    }

    /// <summary>
    /// Returns a new font on each call; Text and Button construct one per draw.
    /// </summary>
    static SKFont Font(float size, bool bold)
        => new(Fonts.Typeface(null, bold ? 700 : 400), size) { Subpixel = true };

    static void Text(SKCanvas c, string text, float x, float y, float size, SKColor color, bool bold)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        c.DrawText(text, x, y, Font(size, bold), paint);
    }

    /// <summary>
    /// Draws the application at a point in time, with feedback on every target already clicked.
    /// </summary>
    static void DrawFrame(SKCanvas c, double time)
    {
        // Click feedback is drawn after DrawNaming, so it sits on top of it.
        DrawNaming(c, time);
        foreach (var stop in Stops)
        {
            // Skips stops that have no click or no target, and any click that has not happened
            // yet.
            if (stop.Click is not double click || stop.Target is not SKRect target || time < click)
            {
                continue;
            }
            // The button targets are 34 high and the card targets 150 high, so 40 separates the
            // two kinds.
            if (target.Height < 40)
            {
                // Buttons darken for a moment while pressed.
                if (time < click + 0.25)
                {
                    using var pressed = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 46) };
                    c.DrawRoundRect(target, 8, 8, pressed);
                }
            }
            else
            {
                // Larger targets stay selected once clicked.
                using var outline = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4, Color = new SKColor(242, 133, 34) };
                var rect = target;
                // Shrinking by 2 on each side keeps the 4-pixel stroke inside the target's bounds.
                rect.Inflate(-2, -2);
                c.DrawRoundRect(rect, 12, 12, outline);
            }
        }
    }

    /// <summary>
    /// Centres the title horizontally by its measured width. The +5 offset from MidY approximates
    /// vertical centring of the 14-point text baseline.
    /// </summary>
    static void Button(SKCanvas c, string title, SKRect rect, bool accent)
    {
        using var fill = new SKPaint { IsAntialias = true, Color = accent ? SKColor.Parse("#F28522") : new SKColor(230, 230, 230) };
        c.DrawRoundRect(rect, 8, 8, fill);
        var width = Font(14, true).MeasureText(title);
        Text(c, title, rect.MidX - width / 2, rect.MidY + 5, 14, accent ? SKColors.White : new SKColor(38, 38, 38), true);
    }
}
