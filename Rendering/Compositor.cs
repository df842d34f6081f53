/*
 * Builds one output frame on a SkiaSharp canvas from a render plan and an output time. Frame first
 * decides whether the time falls on an intro or outro card, on plain footage, or inside a
 * transition. Footage goes through StagedScene, which either lets Scene fill the canvas or insets
 * it in the stage's rounded screen box over a still backdrop. Scene bakes active blur regions and
 * callouts into the source with Prepare, draws one Moment per motion-blur sample, averages the
 * samples with Lerp and adds the spotlight. Frame then draws the camera bubble, then Overlays once
 * per contributing source time with its weight, then the logo and the speed badge.
 */
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// The output frame, from back to front: the studio background, the staged screen with its shadow
/// and cursor, the captions, shortcut badges and texts, then the camera bubble, the logo and the
/// speed readout.
/// </summary>
public static class Compositor
{
    /// <summary>The output frame at the given output time. Title and end cards stand alone; a
    /// transition blends the staged screen with a card or with a held frame.</summary>
    public static void Frame(
        SKCanvas canvas,
        double output,
        SKImage? source,
        RenderPlan plan,
        SKSize size,
        SKImage? camera = null,
        SKImage? frozen = null)
    {
        var style = plan.Style;
        var edits = plan.Edits;
        var outputSize = size;
        var outputFrame = new SKRect(0, 0, outputSize.Width, outputSize.Height);
        var output_local = output;
        // The logo picture is looked up once per frame and shared by the screen and the cards;
        // cards get it only when the style's logo asks to show on cards.
        var logo = plan.LogoFile is { } logoFile ? Drawing.Picture(logoFile) : null;
        var cardLogo = style.Logo?.OnCards == true ? logo : null;

        // Every return path below restores this save, so the clip to the output frame never
        // reaches the caller.
        canvas.Save();

        // The title and the outro stand alone, over the studio background.
        bool frameCard(TitleCardContent? card, double at)
        {
            // Returning false draws nothing, so a time before VideoStart with no intro, or after
            // VideoEnd with no outro, falls through to the footage path. The background is drawn
            // here and is also handed to CardRenderer as a callback.
            if (card is null) return false;
            Background.Draw(canvas, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity);
            CardRenderer.Draw(canvas, card, at, style, outputSize, cardLogo, plan.WallpaperFile,
                c => Background.Draw(c, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity));
            return true;
        }

        canvas.ClipRect(outputFrame);

        if (output_local < edits.VideoStart && frameCard(plan.Intro, output_local))
        {
            canvas.Restore();
            return;
        }
        // The outro's clock starts at OutroStart: at OutroStart + 1.5 the card is drawn at 1.5.
        if (output_local >= edits.VideoEnd && frameCard(plan.Outro, output_local - plan.OutroStart))
        {
            canvas.Restore();
            return;
        }

        // Without a source frame only the backdrop is drawn; no overlays, bubble, logo or speed
        // readout appear.
        if (source is null)
        {
            Background.Draw(canvas, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity);
            canvas.Restore();
            return;
        }

        // Output time maps to source time through the edits; the speed at this output time later
        // stretches the motion-blur exposure.
        var time = edits.SourceTime(output_local);
        var speed = edits.SpeedAtOutput(output_local);
        // Full unless a card transition fades the logo below.
        var logoOpacity = 1d;

        // The stage is built only when the plan has camera video; otherwise it stays null until a
        // default is made after the transition.
        var stageFrame = plan.CameraPlacement.Frame(
            time, style, new SizeD(outputSize.Width, outputSize.Height));
        var stage = plan.CameraVideo is null
            ? null
            : (CameraStage?)CameraStage.At(
                time, plan.CameraMoments, style,
                new SizeD(outputSize.Width, outputSize.Height), stageFrame);

        // Null outside any transition window.
        var window = plan.TransitionAt(output_local);

        // The source times whose overlays are drawn, each with the weight it holds in the frame.
        var sceneWeights = new List<(double Time, double Weight)>();

        // A transition whose other side is missing (no held frame, no intro, no outro) is drawn as
        // plain footage with full overlay weight instead of blending against nothing.
        if (window is null
            || window.Kind == TransitionWindow.WindowKind.Cut && frozen is null
            || window.Kind == TransitionWindow.WindowKind.Intro && plan.Intro is null
            || window.Kind == TransitionWindow.WindowKind.Outro && plan.Outro is null)
        {
            StagedScene(canvas, source, time, output_local, stage, plan, outputSize, speed);
            sceneWeights.Add((time, 1));
        }
        else
        {
            var progress = window.Progress(output_local);
            // The live staged scene is rendered offscreen so the transition can blend it as an
            // image.
            using var plain = Picture(outputSize, c => StagedScene(c, source, time, output_local, stage, plan, outputSize, speed));
            switch (window.Kind)
            {
                case TransitionWindow.WindowKind.Cut:
                    // The held frame is staged at its own moment and blends into the live one.
                    var frozenFraming = plan.CameraPlacement.Frame(window.FrozenAt, style, new SizeD(outputSize.Width, outputSize.Height));
                    // The held frame gets its own stage computed at FrozenAt, so its layout
                    // matches the moment it was frozen.
                    var frozenStage = plan.CameraVideo is null
                        ? null
                        : (CameraStage?)CameraStage.At(
                            window.FrozenAt, plan.CameraMoments, style,
                            new SizeD(outputSize.Width, outputSize.Height), frozenFraming);
                    // frozen is non-null here because a Cut window with no held frame took
                    // the plain branch. Speed 1 keeps its exposure unstretched.
                    using (var held = Picture(outputSize, c => StagedScene(
                        c, frozen!, window.FrozenAt, output_local, frozenStage, plan, outputSize, 1)))
                    {
                        TransitionRenderer.Blend(canvas, held, plain, progress, window.Transition, outputSize);

                        // The overlay weights follow the same smoothed progress: the held moment
                        // gets 1 - s and the live one s, so the two always sum to one.
                        var smoothed = Easing.Smoother(progress);
                        sceneWeights.Add((window.FrozenAt, 1 - smoothed));
                        sceneWeights.Add((time, smoothed));
                    }
                    break;
                case TransitionWindow.WindowKind.Intro:
                    using (var fromCard = Picture(outputSize, c =>
                    {
                        Background.Draw(c, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity);
                        // The intro is drawn at its full Length, its last moment, so it holds its
                        // final state while it gives way to footage.
                        CardRenderer.Draw(
                            c, plan.Intro!, plan.Intro!.Length, style, outputSize, cardLogo, plan.WallpaperFile,
                            b => Background.Draw(b, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity));
                    }))
                    {
                        TransitionRenderer.Blend(canvas, fromCard, plain, progress, window.Transition, outputSize);
                        // Only the live scene's overlays count, rising with the footage; the logo
                        // fades in alongside.
                        sceneWeights.Add((time, Easing.Smoother(progress)));
                        logoOpacity = Easing.Smoother(progress);
                    }
                    break;
                case TransitionWindow.WindowKind.Outro:
                    using (var toCard = Picture(outputSize, c =>
                    {
                        Background.Draw(c, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity);
                        CardRenderer.Draw(
                            c, plan.Outro!, output_local - window.Start, style, outputSize, cardLogo, plan.WallpaperFile,
                            b => Background.Draw(b, style, outputSize, output_local, plan.WallpaperFile, SKMatrix.Identity));
                    }))
                    {
                        // The argument order is reversed from the intro case: footage is the side
                        // leaving and the card the side arriving.
                        TransitionRenderer.Blend(canvas, plain, toCard, progress, window.Transition, outputSize);
                        sceneWeights.Add((time, 1 - Easing.Smoother(progress)));
                        logoOpacity = 1 - Easing.Smoother(progress);
                    }
                    break;
            }
        }
        // Guarantees a stage exists, built from the framing alone, so stage.Value below cannot
        // fail.
        stage ??= CameraStage.Of(null, style, new SizeD(outputSize.Width, outputSize.Height), stageFrame);

        // The bubble sits above the blended scene, where the stage places it.
        SKRect? cameraBox = null;
        if (camera is not null)
        {
            // Stage presence times the plan's presence at the output time; at or below 0.004
            // nothing is drawn and cameraBox stays null for the speed badge.
            var presence = stage.Value.Presence * plan.CameraPresence(output);
            if (presence > 0.004)
            {
                var box = Drawing.Down(stage.Value.Camera, outputSize.Height);
                CameraBubble.Composite(canvas, camera, style, box, presence, (float)stage.Value.Radius, stage.Value.Chrome);
                cameraBox = box;
            }
        }
        // Drawn after the bubble, so captions and texts sit above it; each pass fades by its
        // weight.
        foreach (var (weightAt, weight) in sceneWeights)
            Overlays(canvas, weightAt, plan, outputSize, weight);

        // The logo fades with the screen while a card transition runs.
        var logoStyle = style.Logo;
        if (logoStyle is not null && logo is not null)
            LogoRenderer.Composite(canvas, logoStyle, logo, outputSize, logoOpacity);

        if (style.ShowSpeed)
            SpeedBadge.Composite(canvas, edits, output, outputSize, cameraBox);

        canvas.Restore();
    }

    /// <summary>
    /// Renders into an offscreen surface of the given size, truncated to whole pixels. It starts
    /// opaque black, so anything left undrawn shows black, and the caller must dispose the
    /// snapshot.
    /// </summary>
    private static SKImage Picture(SKSize size, Action<SKCanvas> draw)
    {
        using var surface = SKSurface.Create(new SKImageInfo(
            (int)size.Width, (int)size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Black);
        draw(surface.Canvas);
        return surface.Snapshot();
    }

    /// <summary>The screen as the stage lays it out. While the stage's screen fills the canvas the
    /// scene is drawn as is; otherwise the backdrop goes down first and the scene is drawn inside the
    /// stage's rounded screen box.</summary>
    private static void StagedScene(SKCanvas canvas, SKImage source, double time, double output,
        CameraStage? stage, RenderPlan plan, SKSize size, double speed)
    {
        // Half a pixel of tolerance counts a screen box of, say, 1919.6 on a 1920-wide canvas as
        // full. That case, and having no stage at all, lets Scene draw its own backdrop that moves
        // with the shot.
        if (!stage.HasValue || stage.Value.Screen.Width >= size.Width - 0.5 && stage.Value.Screen.Height >= size.Height - 0.5)
        {
            Scene(canvas, source, time, output, plan, size, speed, true);
            return;
        }
        // Inset case: a still backdrop goes down here and Scene is told not to draw its own.
        Background.Draw(canvas, plan.Style, size, output, plan.WallpaperFile, SKMatrix.Identity);

        var box = Drawing.Down(stage.Value.Screen, size.Height);
        // At least 2 pixels a side, so the layout and corner radius never see a collapsed box.
        var inner = new SKSize(MathF.Max(box.Width, 2), MathF.Max(box.Height, 2));
        canvas.Save();
        // Scene draws as if on its own canvas of the inner size at the origin.
        canvas.Translate(box.Left, box.Top);
        var radius = (float)plan.Style.CornerRadiusFor(new SizeD(inner.Width, inner.Height));
        using (var clip = new SKRoundRect(SKRect.Create(inner), radius))
            canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);

        Scene(canvas, source, time, output, plan, inner, speed, false);
        canvas.Restore();
    }

    /// <summary>The screen and its overlays at a source time.</summary>
    public static void Still(SKCanvas canvas, SKImage source, double time, RenderPlan plan, SKSize size)
    {
        // The source time maps back to output time for the backdrop's animation; speed 1 leaves
        // the exposure unstretched and the overlays are drawn at full opacity.
        Scene(canvas, source, time, plan.Edits.OutputTime(time), plan, size, 1, true);
        Overlays(canvas, time, plan, size, 1);
    }

    /// <summary>The screen as it is in: the backdrop, the rounded screen with its shadow and the
    /// cursor, sampled over the motion-blur exposure, and the spotlight over it all.</summary>
    private static void Scene(
        SKCanvas canvas,
        SKImage originalSource,
        double time,
        double output,
        RenderPlan plan,
        SKSize size,
        double speed,
        bool background)
    {
        var style = plan.Style;
        var sourceSize = new SKSize(originalSource.Width, originalSource.Height);
        // Prepare gives null when nothing is baked in; then the original image is used and the
        // using disposes nothing of it.
        using var blurred = Prepare(originalSource, time, plan);
        var source = blurred ?? originalSource;

        var layout = new CanvasLayout(new SizeD(size.Width, size.Height), new SizeD(sourceSize.Width, sourceSize.Height), style.Padding);
        var screenUp = layout.ScreenRect;
        var screen = Drawing.Down(screenUp, size.Height);
        // The shot holds the framing at this time; its Scale, Project and Matrix drive the
        // sampling below.
        var shot = new Shot(time, plan, layout, size);

        var radius = (float)style.CornerRadiusFor(screenUp.Size);
        // Canvas pixels per recorded point: with RecordingScale 2, a 960-pixel-wide screen and a
        // 1920-pixel source, 2 × 960 / 1920 = 1.
        var pointCanvas = (float)(plan.RecordingScale * screen.Width / PixelWidth(plan, sourceSize));

        // The exposure grows with the playback speed, up to four times its own length.
        var exposure = MotionBlur.Exposure(style.MotionBlur, plan.FrameRate)
            * Math.Min(Math.Max(speed, 1), 4);
        // Speed is clamped to [1, 4] first, so 0.5x keeps the base exposure and 8x gets four times
        // it; with no exposure only this one sample is drawn.
        var times = new List<double> { time };
        double spread = 0, screenSpread = 0;
        if (exposure > 0)
        {
            // Shots at the two ends of the exposure, used to measure how far things travel during
            // it.
            var from = new Shot(time - exposure / 2, plan, layout, size);
            var to = new Shot(time + exposure / 2, plan, layout, size);
            // How far the screen's corners travel across the exposure, and the cursor with them.
            foreach (var corner in new[]
            {
                new PointD(screenUp.MinX, screenUp.MinY),
                new PointD(screenUp.MaxX, screenUp.MinY),
                new PointD(screenUp.MinX, screenUp.MaxY),
                new PointD(screenUp.MaxX, screenUp.MaxY),
            })
                spread = Math.Max(spread, from.Project(corner).DistanceTo(to.Project(corner)));
            // screenSpread keeps the screen's travel alone; the pre-blur step below ignores cursor
            // travel.
            screenSpread = spread;

            if (style.ShowCursor && plan.Cursor is { } track)
            {
                // Counts only when the cursor has a position at both ends. The start is projected
                // with the early shot and the end with the late one, so cursor motion and framing
                // motion add up.
                if (track.PositionAt(time - exposure / 2) is { } start && track.PositionAt(time + exposure / 2) is { } end)
                    spread = Math.Max(spread, from.Project(layout.Point(start)).DistanceTo(to.Project(layout.Point(end))));
            }

            // The sample count comes from the largest travel, the output size and the purpose's
            // sample setting.
            times = MotionBlur.Times(time, exposure, MotionBlur.Samples(spread, new SizeD(size.Width, size.Height), plan.Purpose.MotionSamples()));
        }

        // The pre-blurred source is used only when more than one sample is drawn.
        using var blurredForMotion = times.Count > 1 ? BlurForMotion() : null;
        var underTime = blurredForMotion ?? source;
        SKImage? BlurForMotion()
        {
            // The screen still moves between samples; a blur of half that step, in source pixels,
            // closes the gaps.
            var step = (times[times.Count - 1] - times[0]) / (times.Count - 1) / Math.Max(exposure, 1e-6) * screenSpread;
            if (step > 1.2)
            {
                // Half the step, turned from canvas pixels into source pixels: a 10-pixel step
                // with scale 1 and a 960-wide screen over a 1920 source gives 5 / 0.5 = 10. Steps
                // up to 1.2 and sigmas up to 0.4 are left unblurred.
                var sigma = step * 0.5 / Math.Max(shot.Scale * screen.Width / sourceSize.Width, 1e-6);
                if (sigma > 0.4)
                {
                    using var blur = SKImageFilter.CreateBlur((float)sigma, (float)sigma, SKShaderTileMode.Clamp);
                    return source.ApplyImageFilter(blur,
                        SKRectI.Create(source.Width, source.Height), SKRectI.Create(source.Width, source.Height),
                        out SKRectI _, out SKPointI _);
                }
            }
            return null;
        }

        // One sample draws straight onto the canvas with no buffers.
        if (times.Count == 1)
            Moment(canvas, shot, underTime, screen, screenUp, radius, pointCanvas, time, plan, size, output, background);
        else
        {
            // Each sample is drawn on its own and averaged evenly into the running total.
            using var buffer = SKSurface.Create(new SKImageInfo((int)size.Width, (int)size.Height, SKColorType.Bgra8888, SKAlphaType.Premul))!;
            // The running average is built offscreen at the output size and drawn onto the canvas
            // once.
            using var total = SKSurface.Create(new SKImageInfo((int)size.Width, (int)size.Height, SKColorType.Bgra8888, SKAlphaType.Premul))!;
            total.Canvas.Clear(SKColors.Transparent);
            for (var i = 0; i < times.Count; i++)
            {
                var moment = new Shot(times[i], plan, layout, size);
                buffer.Canvas.Clear(SKColors.Transparent);
                Moment(buffer.Canvas, moment, underTime, screen, screenUp, radius, pointCanvas, times[i], plan, size, output, background);
                using var sample = buffer.Snapshot();
                // The first sample is copied and sample i blended at 1 / (i + 1): with three
                // samples the weights go 1, 1/2, 1/3, leaving each at one third.
                if (i == 0) total.Canvas.DrawImage(sample, 0, 0);
                else Lerp(total.Canvas, sample, 1d / (i + 1));
            }
            using (var result = total.Snapshot())
                canvas.DrawImage(result, 0, 0);
        }

        // The spotlight dims everything around the shot's focus, screen and studio alike.
        if (shot.Camera.Spotlight > 0.001)
        {
            // The focus is projected through the shot into canvas coordinates. On 1920 × 1080 the
            // gradient's radius is 1632 and it stays clear out to 216 pixels, a stop near 0.13,
            // then darkens to the spotlight's alpha, 128 for a spotlight of 0.5.
            var point = Drawing.Down(shot.Project(layout.Point(shot.Camera.Focus)), size.Height);
            using var paint = new SKPaint
            {
                Shader = SKShader.CreateRadialGradient(
                    point,
                    0.85f * Math.Max(size.Width, size.Height),
                    [
                        SKColors.Transparent,
                        SKColors.Transparent,
                        new SKColor(0, 0, 0, (byte)Math.Round(255d * Math.Clamp(shot.Camera.Spotlight, 0d, 1d))),
                    ],
                    [0, 0.2f * Math.Min(size.Width, size.Height) / (0.85f * Math.Max(size.Width, size.Height)), 1],
                    SKShaderTileMode.Clamp)
            };
            // Covers the whole canvas, backdrop included.
            canvas.DrawRect(SKRect.Create(size), paint);
        }
    }

    /// <summary>Blends the image into what the canvas holds: the canvas keeps 1 - amount of itself
    /// and gains amount of the image.</summary>
    private static void Lerp(SKCanvas canvas, SKImage image, double amount)
    {
        // DstIn keeps 1 - amount of the canvas and Plus adds amount of the image, each rounded to
        // a byte: for amount 1/3 these are 170 and 85. Only the image's rectangle is faded.
        using (var fading = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Round(255 * (1 - amount))), BlendMode = SKBlendMode.DstIn })
            canvas.DrawRect(new SKRect(0, 0, image.Width, image.Height), fading);
        using var arriving = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * amount)), BlendMode = SKBlendMode.Plus };
        canvas.DrawImage(image, 0, 0, arriving);
    }

    /// <summary>One moment of an exposure: the backdrop, then the screen with its shadow and its
    /// cursor under the shot's own transform, so the two travel together.
    /// </summary>
    private static void Moment(
        SKCanvas canvas,
        Shot shot,
        SKImage source,
        SKRect screen,
        RectD screenUp,
        float radius,
        float pointCanvas,
        double time,
        RenderPlan plan,
        SKSize size,
        double output,
        bool background)
    {
        var style = plan.Style;
        if (background)
        {
            // A wallpaper moves with the picture; otherwise the backdrop takes the background view.
            var view = plan.WallpaperFile is not null ? shot.PictureView : shot.BackgroundView;
            // The chosen view, converted with Drawing.Down, becomes the backdrop's matrix.
            Background.Draw(canvas, style, size, output, plan.WallpaperFile, Drawing.Down(view, size.Height));
        }

        canvas.Save();
        // The shadow, the screen image and the cursor all draw under the shot's matrix until the
        // closing restore.
        var matrix = shot.Matrix(screenUp, size);
        canvas.Concat(ref matrix);
        if (style.Shadow > 0.01)
        {
            // The shadow's blur scales with the shorter side: 3.5% of 1080 is about 38 pixels.
            Drawing.CachedShadow(canvas, screen, radius, style.Shadow, (float)(0.035 * Math.Min(screen.Width, screen.Height)), 0.45f);
        }

        // An inner save, so the rounded clip holds only the image and the cursor may pass the
        // corners.
        canvas.Save();
        using (var clip = new SKRoundRect(screen, radius))
            canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
        // Screens shown at under 0.8 of the source's pixel size take Drawing.Smooth: a 1920 source
        // on a 960 screen at scale 1 is 0.5.
        canvas.DrawImage(source, screen,
            shot.Scale * screen.Width / source.Width < 0.8 ? Drawing.Smooth : Drawing.Linear);
        canvas.Restore();

        // Drawn under the same matrix after the clip is lifted, so the cursor follows the screen
        // and may overhang it.
        DrawCursor(canvas, screen, time, plan, pointCanvas);
        canvas.Restore();
    }

    private static void DrawCursor(SKCanvas canvas, SKRect screen, double time, RenderPlan plan, float pointCanvas)
    {
        // Cursor positions are fractions of the screen, 0 to 1 on each axis.
        var point = (FocusPoint cp) => new SKPoint(
            screen.Left + (float)cp.X * screen.Width,
            screen.Top + (float)cp.Y * screen.Height);

        var style = plan.Style;
        // The cursor is skipped when hidden, missing, or more than 2% of the screen outside it.
        if (!style.ShowCursor
            || plan.Cursor is not { } track
            || track.PositionAt(time) is not { } p
            || p.X < -0.02 || p.X > 1.02 || p.Y < -0.02 || p.Y > 1.02)
            return;

        var size = (float)style.CursorSize;

        if (style.ClickEffect)
            foreach (var (rp, age) in track.Ripples(time))
            {
                // The radius scales by the square root of the cursor size, so size 4 doubles it.
                // Opacity is 0.9 × (1 - age)^1.6: 0.9 at age 0, about 0.30 at 0.5.
                var radius = (float)(10 + 26 * Easing.Smoother(age)) * pointCanvas * MathF.Sqrt(size);
                CursorArt.Ripple(canvas, point(rp), radius, Math.Pow(1 - age, 1.6) * 0.9);
            }

        // Ripples are already drawn, so clicks still show while a still cursor is hidden.
        var visible = style.CursorHidesWhenStill ? track.Visibility(time) : 1d;
        if (visible <= 0.004) return;
        var at = point(p);

        if (style.CursorHalo)
        {
            // The halo is 26 points times the square root of the size, solid to 45% of its radius,
            // then fading; its alpha follows visibility.
            var radius = 26 * pointCanvas * MathF.Sqrt(size);
            var rgba = style.CursorHaloColor;
            using var paint = new SKPaint
            {
                Shader = SKShader.CreateRadialGradient(
                    at, radius,
                    [
                        Drawing.Color(rgba.WithAlpha(rgba.Alpha * visible)),
                        Drawing.Color(rgba.WithAlpha(rgba.Alpha * visible)),
                        Drawing.Color(rgba.WithAlpha(0)),
                    ],
                    [0, 0.45f, 1],
                    SKShaderTileMode.Clamp)
            };
            canvas.DrawCircle(at, radius, paint);
        }

        var press = style.ClickEffect ? track.Press(time) : 0d;
        var shape = track.ShapeAt(time);
        // Points to canvas pixels times the cursor size, shrunk by up to 16% while pressed: a
        // press of 1 gives 0.84.
        var px = pointCanvas * size * (float)(1 - 0.16 * press);
        canvas.Save();
        canvas.Translate(at.X, at.Y);

        // The captured shape when the recording has one, anchored at its hot spot; otherwise the
        // drawn arrow.
        if (shape >= 0 && shape < plan.CursorShapes.Count && plan.Package is { } package
            && Drawing.Picture(Path.Combine(package, plan.CursorShapes[shape].File)) is { } image
            && plan.CursorShapes[shape].Width > 0)
        {
            // Image pixels per shape unit: a 64-pixel image of a 32-wide shape gives 2. The scale
            // then draws each unit px pixels wide, and a hot spot at (4, 4) sits at image pixel
            // (8, 8), placed on the cursor position.
            var shapeScale = image.Width / (float)plan.CursorShapes[shape].Width;
            canvas.Scale(px / shapeScale);
            canvas.Translate(-(float)plan.CursorShapes[shape].HotSpotX * shapeScale, -(float)plan.CursorShapes[shape].HotSpotY * shapeScale);
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * visible)) };
            canvas.DrawImage(image, 0, 0, Drawing.Smooth, paint);
        }
        else
        {
            // Leans of 0.05 degrees or less skip the rotation; the arrow turns opposite to the
            // lean.
            var lean = style.CursorLeans ? track.Lean(time, 12) : 0;
            if (Math.Abs(lean) > 0.05)
                canvas.RotateDegrees((float)-lean);

            // The arrow takes the visibility as its opacity.
            CursorArt.Arrow(canvas, px, visible);
        }
        canvas.Restore();
    }

    /// <summary>A copy of the source with the active blur regions and callouts baked in. Null when
    /// neither is active, which is the common case and costs nothing.</summary>
    private static SKImage? Prepare(SKImage source, double time, RenderPlan plan)
    {
        var style = plan.Style;
        // Regions are kept to draw; callouts are only checked for any being active.
        var regions = style.Blurs.Where(r => r.IsActive(time)).ToList();
        var callouts = style.Callouts.Any(c => c.IsActive(time));
        if (regions.Count == 0 && !callouts)
            return null;

        var size = new SKSize(source.Width, source.Height);
        using var surface = SKSurface.Create(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul))!;
        var canvas = surface.Canvas;
        // A same-size copy of the source receives the blurs and callouts.
        canvas.DrawImage(source, 0, 0);

        foreach (var region in regions)
        {
            // Region rectangles in source pixels; anything under 2 pixels a side is skipped.
            var area = region.Rect(new SizeD(size.Width, size.Height), time);
            var r = new SKRect((float)area.MinX, (float)area.MinY, (float)area.MaxX, (float)area.MaxY);
            if (r.Width < 2 || r.Height < 2)
                continue;

            var clip = SKRectI.Round(r);
            // Cut from the untouched source, so overlapping regions each blur the original pixels;
            // skipped when Subset yields null.
            using var held = source.Subset(clip);
            if (held is null)
                continue;

            canvas.Save();
            // At most 10 and at most a quarter of the shorter side: a 24 × 16 region gets 4.
            var radius = Math.Min(10f, Math.Min(r.Width, r.Height) / 4f);
            using (var round = new SKRoundRect(r, radius))
                canvas.ClipRoundRect(round, SKClipOperation.Intersect, true);

            if (region.Kind == BlurKind.Blur)
            {
                // BlurLook's sigma is scaled from the source's pixel width to this image's: a
                // 3840-pixel source held as a 1920-wide image halves it. With no pixel width the
                // ratio is 1.
                var sigma = (float)BlurLook.Sigma(PixelWidth(plan, size), region.Strength) * size.Width / (float)PixelWidth(plan, size);
                using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
                canvas.DrawImage(held, clip.Left, clip.Top, paint);
            }
            else
            {
                // Pixelation: the region shrunk to one pixel per cell, then drawn back up without smoothing.
                var cell = (float)BlurLook.Cell(PixelWidth(plan, size), region.Strength) * size.Width / (float)PixelWidth(plan, size);
                // Cells are rounded up: a 100-pixel width at cell 12 gives 9 cells, drawn back
                // over 108 pixels with the overshoot clipped away.
                var w = Math.Max(1, (int)Math.Ceiling(clip.Width / cell));
                var h = Math.Max(1, (int)Math.Ceiling(clip.Height / cell));
                using (var mosaic = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul))!)
                {
                    // Linear sampling with mipmaps lets each shrunk pixel stand for its whole
                    // cell.
                    mosaic.Canvas.DrawImage(held, SKRect.Create(clip.Width / cell, clip.Height / cell), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    using var image = mosaic.Snapshot();
                    // Nearest sampling keeps the cells as hard-edged blocks.
                    canvas.DrawImage(image, SKRect.Create(w, h), SKRect.Create(clip.Left, clip.Top, w * cell, h * cell), new SKSamplingOptions(SKFilterMode.Nearest), null);
                }
            }
            canvas.Restore();
        }

        if (callouts)
            CalloutRenderer.Composite(canvas, style.Callouts, time, size, plan.RecordingScale * size.Width / Math.Max(PixelWidth(plan, size), 1));

        // Scene disposes this copy through its using.
        return surface.Snapshot();
    }

    /// <summary>The source's width in pixels, or the given width when the plan has none.</summary>
    private static double PixelWidth(RenderPlan plan, SKSize size) =>
        plan.SourcePixelWidth > 0 ? plan.SourcePixelWidth : size.Width;

    /// <summary>The captions, the shortcut badges and the texts, faded together as one layer when
    /// the opacity is below one.</summary>
    public static void Overlays(SKCanvas canvas, double time, RenderPlan plan, SKSize size, double opacity)
    {
        // Near-zero opacity, or nothing to show, returns before any save.
        if (opacity <= 0.001) return;
        var style = plan.Style;
        if (!(style.ShowCaptions && style.Captions.Count > 0 || plan.Shortcuts.Count > 0 || style.Texts.Count > 0))
            return;

        canvas.Save();
        // A layer is used only when translucent, so overlapping overlays fade as one instead of
        // showing through each other.
        var bedded = opacity < 0.999;
        if (bedded)
        {
            using var layerPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity)) };
            canvas.SaveLayer(layerPaint);
        }

        if (style.ShowCaptions && style.Captions.Count > 0)
            CaptionRenderer.Composite(canvas, style.Captions, time, style, size);
        if (plan.Shortcuts.Count > 0)
            ShortcutRenderer.Composite(canvas, plan.Shortcuts, time, style, size);
        foreach (var text in style.Texts)
        {
            // Texts are drawn only while Appearance gives a value.
            var appearance = TextAnimator.Appearance(text, time);
            if (appearance is { } shown)
                TextRenderer.Composite(canvas, text, shown, size, style.FontFamily);
        }

        // The layer comes off first, then the outer save.
        if (bedded)
            canvas.Restore();
        canvas.Restore();
    }
}
