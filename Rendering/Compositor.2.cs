/*
 * Builds one frame for a given output time by choosing one path: the intro card before the video
 * starts, the outro card after it ends, a bare background when there is no source image, or the
 * staged recording. During a transition window the recording is rendered off-screen and blended
 * with a frozen earlier frame or with a card. The camera bubble, the overlays, the logo and the
 * speed badge then follow in that order. Scene turns the source into a picture through Prepare,
 * lays it out with CanvasLayout, averages motion-blur samples drawn by Moment, and adds the
 * spotlight last. Each method that saves canvas state restores it before it returns.
 */
using SkiaSharp;
using TorveTra.Core;

namespace TorveTra.Rendering;

/// <summary>
/// Composes one output frame from the original recording. It draws title cards and transitions, the
/// staged screen with motion blur, the camera bubble, the overlays, the logo and the speed badge. It
/// draws into any canvas it is handed, so the preview and the export encoder share the same code and
/// stay in agreement.
/// </summary>
public static class Compositor
{
    /// <summary>
    /// The output time is mapped to a source time through the edit map. The camera image is
    /// optional, and the bubble is drawn only when it is given. The frozen image is needed for
    /// video-to-video transitions. Without it, such a window falls back to a plain scene.
    /// </summary>
    public static void Frame(SKCanvas canvas, double output, SKImage source, RenderPlan plan, SKSize size,
        SKImage? camera = null, SKImage? frozen = null)
    {
        EditMap edits = plan.Edits;
        ProjectStyle style = plan.Style;
        var full = SKRect.Create(size);
        // The logo is decoded once for this frame and handed to whichever surface draws it: the corner
        // mark, or a title card that opts into it.
        SKImage? csource = plan.LogoFile is { } csrc ? Drawing.Picture(csrc) : null;
        // Cards get the logo only when the logo style opts into cards. Otherwise they are handed
        // null.
        SKImage? cardLogo = style.Logo is { OnCards: true } ? csource : null;
        canvas.Save();
        // Each early return below restores this Save, so no path leaves the clip on the caller's
        // canvas.
        canvas.ClipRect(full);

        // The intro card receives the output time unchanged, while the outro card below is offset
        // by OutroStart.
        if (output < edits.VideoStart && plan.Intro is { } intro)
        {
            Background.Draw(canvas, style, size, output, plan.WallpaperFile, SKMatrix.Identity);
            CardRenderer.Draw(canvas, intro, output, style, size, cardLogo, plan.WallpaperFile);
            canvas.Restore();
            return;
        }

        // The outro's local time starts at OutroStart. For example, with OutroStart 12 and output
        // 13.5, the card draws its state at 1.5.
        if (output >= edits.VideoEnd && plan.Outro is { } outro)
        {
            Background.Draw(canvas, style, size, output, plan.WallpaperFile, SKMatrix.Identity);
            CardRenderer.Draw(canvas, outro, output - plan.OutroStart, style, size, cardLogo,
                plan.WallpaperFile);
            canvas.Restore();
            return;
        }

        // With no recording image, only the background is drawn, and none of the overlays, logo or
        // badge.
        if (source is null)
        {
            Background.Draw(canvas, style, size, output, plan.WallpaperFile, SKMatrix.Identity);
            canvas.Restore();
            return;
        }

        double time = edits.SourceTime(output);
        // The speed is used only to widen the motion-blur exposure in Scene.
        double speed = edits.SpeedAtOutput(output);
        double logoEmphasis = 1.0;
        // This is where the camera placement puts the screen at this source time. It feeds the
        // camera stage and also the fallback stage built after the transition.
        RectD videoFrame = plan.CameraPlacement.FrameAt(time, style,
            new SizeD(size.Width, size.Height));
        CameraStage? stage = plan.CameraVideo is null ? null
            : CameraStage.At(time, plan.CameraMoments, style,
                new SizeD(size.Width, size.Height), videoFrame);
        TransitionWindow? window = plan.TransitionAt(output);
        var screens = new List<(double, double)>();

        // A window whose other side is missing is treated as no transition at all: no frozen frame
        // for a cut, or no intro or outro card to fade from or into.
        if (window is null
            || window.Kind == TransitionWindow.WindowKind.VideoToVideo && frozen is null
            || window.Kind == TransitionWindow.WindowKind.CardToVideo && plan.Intro is null
            || window.Kind == TransitionWindow.WindowKind.VideoToCard && plan.Outro is null)
        {
            StagedScene(canvas, source, time, output, stage, plan, size, speed);
            screens.Add((time, 1.0));
        }
        else
        {
            // The current scene is rendered off-screen so that the transition can blend it with
            // the other side.
            double t = window.Progress(output);
            using SKImage to = Picture(size, c => StagedScene(c, source, time, output, stage, plan, size, speed));
            switch (window.Kind)
            {
                // The frozen side uses its own placement and stage at FrozenAt, and speed 1, so it
                // gets no speed-widened blur.
                case TransitionWindow.WindowKind.VideoToVideo:
                    RectD frozenFrame = plan.CameraPlacement.FrameAt(window.FrozenAt, style,
                        new SizeD(size.Width, size.Height));
                    CameraStage? frozenStage = plan.CameraVideo is null ? null
                        : CameraStage.At(window.FrozenAt, plan.CameraMoments, style,
                            new SizeD(size.Width, size.Height), frozenFrame);
                    using (SKImage from = Picture(size, c => StagedScene(c, frozen!, window.FrozenAt,
                        output, frozenStage, plan, size, 1)))
                    {
                        TransitionRenderer.Blend(canvas, from, to, t, window.Transition, size);
                        // The overlays of both moments crossfade with the eased progress. For
                        // example, if s is 0.25, the frozen moment's overlays are drawn at 0.75
                        // and the current ones at 0.25.
                        double s = Easing.Smoother(t);
                        screens.Add((window.FrozenAt, 1 - s));
                        screens.Add((time, s));
                    }
                    break;
                case TransitionWindow.WindowKind.CardToVideo:
                    using (SKImage card = Picture(size, c =>
                    {
                        Background.Draw(c, style, size, output, plan.WallpaperFile, SKMatrix.Identity);
                        // The intro card is drawn at its Length, so it holds its final state while
                        // the video comes in.
                        CardRenderer.Draw(c, plan.Intro!, plan.Intro!.Length, style, size,
                            cardLogo, plan.WallpaperFile);
                    }))
                    {
                        TransitionRenderer.Blend(canvas, card, to, t, window.Transition, size);
                        screens.Add((time, Easing.Smoother(t)));
                        // The corner logo fades in with the same eased progress as the video.
                        logoEmphasis = Easing.Smoother(t);
                    }
                    break;
                case TransitionWindow.WindowKind.VideoToCard:
                    using (SKImage card = Picture(size, c =>
                    {
                        Background.Draw(c, style, size, output, plan.WallpaperFile, SKMatrix.Identity);
                        // The outro card animates from the window's start, so its animation has
                        // already begun by the time the window ends.
                        CardRenderer.Draw(c, plan.Outro!, output - window.Start, style, size,
                            cardLogo, plan.WallpaperFile);
                    }))
                    {
                        // The argument order is reversed here: the video is the side blended from,
                        // and the card the side blended to.
                        TransitionRenderer.Blend(canvas, to, card, t, window.Transition, size);
                        screens.Add((time, 1 - Easing.Smoother(t)));
                        logoEmphasis = 1 - Easing.Smoother(t);
                    }
                    break;
            }
        }

        // Without a camera video, a stage built from null still supplies Presence, Camera, Radius
        // and Chrome for the bubble.
        CameraStage shown = stage ?? CameraStage.Of(null, style, new SizeD(size.Width, size.Height), videoFrame);
        SKRect? screenOnCanvas = null;
        if (camera is not null)
        {
            // The bubble is skipped when its combined presence is at or below 0.004. When it is
            // drawn, its canvas rectangle is handed to the speed badge.
            double presence = shown.Presence * plan.CameraPresence(output);
            if (presence > 0.004)
            {
                SKRect frame = Drawing.Down(shown.Camera, size.Height);
                CameraBubble.Composite(canvas, camera, style, frame, presence,
                    (float)shown.Radius, shown.Chrome);
                screenOnCanvas = frame;
            }
        }

        // The overlays are drawn after the bubble, so they sit above it. They are drawn once per
        // screens entry, at that entry's opacity.
        foreach ((double time2, double opacity) in screens)
            Overlays(canvas, time2, plan, size, opacity);

        if (style.Logo is { } logo && csource is not null)
            LogoRenderer.Composite(canvas, logo, csource, size, logoEmphasis);
        if (style.ShowSpeed)
            SpeedBadge.Composite(canvas, edits, output, size, screenOnCanvas);
        canvas.Restore();
    }

    /// <summary>
    /// Renders into an off-screen surface with integer-truncated size. The surface is cleared to
    /// black, so each transition side is opaque. The snapshot is returned and the surface is
    /// disposed.
    /// </summary>
    static SKImage Picture(SKSize size, System.Action<SKCanvas> draw)
    {
        using var surface = SKSurface.Create(new SKImageInfo((int)size.Width, (int)size.Height)
        {
            AlphaType = SKAlphaType.Premul,
            ColorType = SKColorType.Bgra8888,
        });
        surface.Canvas.Clear(SKColors.Black);
        draw(surface.Canvas);
        return surface.Snapshot();
    }

    /// <summary>
    /// Draws the recording for one moment. When the camera stage makes the screen smaller than the
    /// canvas, the background fills the canvas and the scene is drawn inside the stage's rounded frame.
    /// </summary>
    static void StagedScene(SKCanvas canvas, SKImage source, double time, double output,
        CameraStage? stage, RenderPlan plan, SKSize size, double speed)
    {
        // The staged path is used only when the stage shrinks the screen by more than half a
        // canvas unit in either dimension.
        if (stage is { } current
            && (current.Screen.Width < size.Width - 0.5 || current.Screen.Height < size.Height - 0.5))
        {
            Background.Draw(canvas, plan.Style, size, output, plan.WallpaperFile, SKMatrix.Identity);
            SKRect frame = Drawing.Down(current.Screen, size.Height);
            // Each dimension is kept at 2 or more, so the inner layout and corner radius never get
            // an empty size.
            var frameSize = new SKSize(MathF.Max(frame.Width, 2), MathF.Max(frame.Height, 2));
            canvas.Save();
            // Scene then draws in the frame's local coordinates. Its background is turned off
            // because the full-canvas background is already drawn.
            canvas.Translate(frame.Left, frame.Top);
            float radius = (float)plan.Style.CornerRadiusFor(
                new SizeD(frameSize.Width, frameSize.Height));
            using var clip = new SKRoundRect(SKRect.Create(frameSize), radius);
            canvas.ClipRoundRect(clip, antialias: true);
            Scene(canvas, source, time, output, plan, frameSize, speed, background: false);
            canvas.Restore();
            return;
        }

        Scene(canvas, source, time, output, plan, size, speed, background: true);
    }

    /// <summary>The whole recording still: background, the shot, and the wanted overlays.</summary>
    public static void Still(SKCanvas canvas, SKImage source, double time, RenderPlan plan, SKSize size)
    {
        // Takes a source time, and derives the output time only for the background. It uses speed
        // 1 and full overlay opacity, with no transitions, bubble, logo or badge.
        Scene(canvas, source, time, plan.Edits.OutputTime(time), plan, size, 1, background: true);
        Overlays(canvas, time, plan, size, 1);
    }

    /// <summary>
    /// The recording at one instant: background, the shot and its cursor, averaged over the sampled
    /// moments of the motion blur, then the spotlight. Captions and text are drawn separately, on top,
    /// so they stay sharp.
    /// </summary>
    static void Scene(SKCanvas canvas, SKImage original, double time, double output, RenderPlan plan, SKSize size, double speed, bool background)
    {
        ProjectStyle style = plan.Style;
        // This is the original's pixel size. The image from Prepare is built at the same size.
        SKSize spixel = new(original.Width, original.Height);

        using SKImage? prepared = Prepare(original, time, plan);
        SKImage source = prepared ?? original;

        // Fit the recording inside the padded canvas.
        var layout = new CanvasLayout(new SizeD(size.Width, size.Height), new SizeD(spixel.Width, spixel.Height), style.Padding);
        RectD frame = layout.ScreenRect;
        SKRect screen = Drawing.Down(frame, size.Height);
        var shot = new Shot(time, plan, layout, size);

        float radius = (float)style.CornerRadiusFor(frame.Size);
        // This gives canvas units per recorded point. For example, with RecordingScale 2, a screen
        // 960 wide on the canvas and a pixel width of 1920, the result is 2 × 960 / 1920 = 1.
        float pointCanvas = (float)(plan.RecordingScale * screen.Width / PixelWidth(plan, spixel));

        // The exposure widens with playback speed, up to four times.
        double exposure = MotionBlur.Exposure(style.MotionBlur, plan.FrameRate)
            * Math.Min(Math.Max(speed, 1), 4);
        // A single moment means no motion blur. The list is replaced only when the exposure is
        // positive.
        List<double> moments = [time];
        double spread = 0;
        double movement = 0;
        if (exposure > 0)
        {
            // The shots half an exposure before and after give the furthest distance any screen
            // corner travels on the canvas.
            var beforeShot = new Shot(time - exposure / 2, plan, layout, size);
            var afterShot = new Shot(time + exposure / 2, plan, layout, size);
            foreach (PointD corner in new[] { new PointD(frame.MinX, frame.MinY),
                new PointD(frame.MaxX, frame.MinY), new PointD(frame.MinX, frame.MaxY), new PointD(frame.MaxX, frame.MaxY) })
                spread = Math.Max(spread, beforeShot.Project(corner).DistanceTo(afterShot.Project(corner)));
            // The movement keeps only the screen's own travel. The cursor's travel added below
            // does not affect the pre-blur width.
            movement = spread;

            // A moving cursor may travel further than the screen's corners, so it widens the spread too.
            if (style.ShowCursor && plan.Cursor is { } track
                && track.PositionAt(time - exposure / 2) is { } onset
                && track.PositionAt(time + exposure / 2) is { } offset)
                spread = Math.Max(spread, beforeShot.Project(layout.Point(onset))
                    .DistanceTo(afterShot.Project(layout.Point(offset))));

            // The sample count comes from the spread measured against the canvas size, limited by
            // what the render purpose allows.
            moments = MotionBlur.Times(time, exposure,
                MotionBlur.Samples(spread, new SizeD(size.Width, size.Height), plan.Purpose.MotionSamples()));
        }

        // When the samples lie far apart on the canvas, the source is softened by half that gap so the
        // samples blend instead of showing as separate copies.
        SKImage? differentiated = null;
        if (moments.Count > 1)
        {
            // This is the canvas gap between neighbouring samples. For example, with 5 moments
            // spanning 0.02 s, an exposure of 0.02 and a movement of 40, the gap is 0.005 / 0.02 ×
            // 40 = 10 units.
            double width = (moments[^1] - moments[0]) / (moments.Count - 1) / Math.Max(exposure, 1e-6) * movement;
            if (width > 1.2)
            {
                // The half-gap is converted from canvas units to source pixels. For example, a gap
                // of 10, Scale 1, a screen 960 wide and a 1920-pixel source give 0.5 canvas units
                // per pixel, so sigma is 10.
                double sigma = width * 0.5 / Math.Max(shot.Scale * screen.Width / spixel.Width, 1e-6);
                if (sigma > 0.4)
                {
                    using SKImageFilter blur = SKImageFilter.CreateBlur((float)sigma, (float)sigma, SKShaderTileMode.Clamp);
                    // The blur covers the whole image. Clamp tiling repeats the edge pixels
                    // instead of fading the edges toward transparency.
                    differentiated = source.ApplyImageFilter(
                        blur,
                        SKRectI.Create(source.Width, source.Height), SKRectI.Create(source.Width, source.Height),
                        out _, out _);
                }
            }
        }

        SKImage picture = differentiated ?? source;
        // The blurred copy is disposed in finally. The prepared image is disposed by its using
        // declaration.
        try
        {
            if (moments.Count == 1)
            {
                Moment(canvas, shot, picture, screen, frame, radius, pointCanvas, time, plan, size, output, background);
            }
            else
            {
                using SKImage averaged = Average(size, moments, (sample, at) =>
                    Moment(sample, new Shot(at, plan, layout, size), picture, screen, frame, radius,
                        pointCanvas, at, plan, size, output, background));
                canvas.DrawImage(averaged, 0, 0);
            }
        }
        finally
        {
            differentiated?.Dispose();
        }

        // The spotlight: darken the picture away from the camera's focus.
        if (shot.Camera.Spotlight > 0.001)
        {
            // The gradient is transparent out to 0.2 of the shorter side and reaches the
            // spotlight's black at 0.85 of the longer side. For example, on 1920×1080 the radius
            // is 1632 and the inner stop is 216 / 1632 ≈ 0.13.
            SKPoint focus = Drawing.Down(shot.Project(layout.Point(shot.Camera.Focus)), size.Height);
            using var wash = new SKPaint
            {
                Shader = SKShader.CreateRadialGradient(focus, 0.85f * Math.Max(size.Width, size.Height), [
                SKColors.Transparent, SKColors.Transparent,
                new SKColor(0, 0, 0, (byte)Math.Round(255 * Math.Clamp(shot.Camera.Spotlight, 0, 1))),
            ], [0f, 0.2f * Math.Min(size.Width, size.Height) / (0.85f * Math.Max(size.Width, size.Height)), 1f],
                SKShaderTileMode.Clamp)
            };
            canvas.DrawRect(SKRect.Create(size), wash);
        }
    }

    /// <summary>
    /// Mean of the given renderings: the first is drawn whole and every later one is mixed in at
    /// 1/(n+1), which keeps a running mean without knowing how many samples follow.
    /// </summary>
    static SKImage Average(SKSize size, List<double> times, Action<SKCanvas, double> render)
    {
        var info = new SKImageInfo((int)size.Width, (int)size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // One surface is reused for each sample and cleared to transparent first. The other
        // surface holds the running mean.
        using var surface = SKSurface.Create(info);
        using var composite = SKSurface.Create(info);
        composite.Canvas.Clear(SKColors.Transparent);

        for (int i = 0; i < times.Count; i++)
        {
            surface.Canvas.Clear(SKColors.Transparent);
            render(surface.Canvas, times[i]);

            using SKImage image = surface.Snapshot();
            // Sample i is mixed in at 1/(i+1). For example, with three samples the second brings
            // each to 1/2, then the third enters at 1/3 and the earlier two are scaled by 2/3,
            // leaving each at 1/3.
            if (i == 0)
                composite.Canvas.DrawImage(image, 0, 0);
            else
                Lerp(composite.Canvas, image, 1.0 / (i + 1));
        }

        return composite.Snapshot();
    }
    
    /// <summary>Keeps 1 - <paramref name="amount"/> of the canvas and adds <paramref name="amount"/> of <paramref name="image"/>.</summary>
    static void Lerp(SKCanvas canvas, SKImage image, double amount)
    {
        // DstIn with a black paint at alpha 1 - amount scales the existing pixels, colour and
        // alpha together, by that alpha. The scaled rectangle covers only the image's bounds.
        using var gone = new SKPaint
        {
            Color = SKColors.Black.WithAlpha((byte)Math.Round(255 * (1 - amount))),
            BlendMode = SKBlendMode.DstIn,
        };
        canvas.DrawRect(new SKRect(0, 0, image.Width, image.Height), gone);

        // Plus adds the image at alpha amount. Both weights are rounded to bytes, so the mean is
        // exact only to 1/255.
        using var kept = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * amount)),
            BlendMode = SKBlendMode.Plus,
        };
        canvas.DrawImage(image, 0, 0, kept);
    }

    /// <summary>
    /// One sampled instant: the background, the shot with its shadow, and the cursor. The spotlight is
    /// drawn once afterwards, outside the motion blur.
    /// </summary>
    static void Moment(SKCanvas canvas, Shot shot, SKImage source, SKRect screen, RectD screenUp, float radius,
        float pointCanvas, double time, RenderPlan plan, SKSize size, double output, bool background)
    {
        ProjectStyle style = plan.Style;
       
        if (background)
        {
            // With a wallpaper file, the background follows PictureView. Otherwise it follows
            // BackgroundView. Either is flipped with Drawing.Down for the canvas height.
            Affine view = plan.WallpaperFile is not null ? shot.PictureView : shot.BackgroundView;
            Background.Draw(canvas, style, size, output, plan.WallpaperFile, Drawing.Down(view, size.Height));
        }

        canvas.Save();
       
        // From here on, everything is drawn in camera space, so the zoom and pan apply to the
        // shadow, the screen and the cursor.
        canvas.Concat(shot.Matrix(screenUp, size));

        if (style.Shadow > 0.01)
        {
            // Drawn under the camera transform, so the shadow follows the zoom.
            Drawing.CachedShadow(canvas, screen, radius, style.Shadow,
                (float)(0.035 * Math.Min(screen.Width, screen.Height)));
        }

        // This inner Save scopes the rounded clip to the screen image alone, so the cursor and its
        // halo can extend past the corners.
        canvas.Save();
        using (var clip = new SKRoundRect(screen, radius))
            canvas.ClipRoundRect(clip, antialias: true);

        // Drawing.Smooth is chosen when the picture shows at under 0.8 canvas units per source
        // pixel. Drawing.Linear is used otherwise.
        bool easy = shot.Scale * screen.Width / source.Width < 0.8;
        canvas.DrawImage(source, screen, easy ? Drawing.Smooth : Drawing.Linear);
        canvas.Restore();
        
        DrawCursor(canvas, screen, time, plan, pointCanvas);

        canvas.Restore();
    }

    /// <summary>
    /// Draws the cursor with its click ripples and halo; <paramref name="pointCanvas"/> is the canvas size
    /// of one recorded point.
    /// </summary>
    static void DrawCursor(SKCanvas canvas, SKRect screen, double time, RenderPlan plan,
        float pointCanvas)
    {
        // Maps a normalized 0..1 point into the screen rectangle.
        SKPoint Point(FocusPoint f) => new(screen.Left + (float)f.X * screen.Width,
            screen.Top + (float)f.Y * screen.Height);

        ProjectStyle style = plan.Style;
        if (!style.ShowCursor || plan.Cursor is not { } track) return;
        if (track.PositionAt(time) is not { } spot) return;

        // A cursor well outside the screen is not drawn.
        if (spot.X < -0.02 || spot.X > 1.02 || spot.Y < -0.02 || spot.Y > 1.02) return;

        float scale = (float)style.CursorSize;

        // Ripples go first, under the arrow.
        if (style.ClickEffect)
            foreach ((FocusPoint point, double age) in track.Ripples(time))
            {
                // The diameter starts at 10 points and grows by up to 26 more as the eased age
                // rises, scaled by the square root of the cursor size. The opacity falls as (1 -
                // age)^1.6 × 0.9.
                float diameter = (float)(10 + 26 * Easing.Smoother(age)) * pointCanvas * MathF.Sqrt(scale);
                CursorArt.Ripple(canvas, Point(point), diameter, Math.Pow(1 - age, 1.6) * 0.9);
            }

        // Visibility scales the halo and the arrow, but not the ripples drawn above.
        double show = style.CursorHidesWhenStill ? track.Visibility(time) : 1;
        if (show <= 0.004) return;

        SKPoint place = Point(spot);

        // The halo goes under the arrow.
        if (style.CursorHalo)
        {
            float span = 26 * pointCanvas * MathF.Sqrt(scale);
            RGBA glow = style.CursorHaloColor;
            using var paint = new SKPaint
            {
                Shader = SKShader.CreateRadialGradient(place, span, [
                    Drawing.Color(glow.WithAlpha(glow.Alpha * show)),
                    Drawing.Color(glow.WithAlpha(glow.Alpha * show)),
                    Drawing.Color(glow.WithAlpha(0)),
                ], [0, 0.45f, 1], SKShaderTileMode.Clamp)
            };
            canvas.DrawCircle(place, span, paint);
        }

        // A press shrinks the cursor by up to 16%. For example, press 1 gives 0.84 of its size.
        double press = style.ClickEffect ? track.Press(time) : 0;
        int shape = track.ShapeAt(time);

        canvas.Save();
        canvas.Translate(place.X, place.Y);
        
        float artSize = pointCanvas * scale * (float)(1 - 0.16 * press);

        // A recorded shape image is used only when its index is in range and a package folder
        // exists. Otherwise the drawn arrow is used.
        if (shape >= 0 && shape < plan.CursorShapes.Count && plan.Package is { } package)
        {
            var cursor = plan.CursorShapes[shape];
            if (Drawing.Picture(Path.Combine(package, cursor.File)) is { } image && cursor.Width > 0)
            {
                // artScale is image pixels per cursor unit. After the scale below, cursor.Width
                // units span cursor.Width × artSize canvas units.
                float artScale = image.Width / (float)cursor.Width;
                canvas.Scale(artSize / artScale);
                // Moves the hot spot, given in cursor units, onto the cursor position.
                canvas.Translate(-(float)cursor.HotSpotX * artScale, -(float)cursor.HotSpotY * artScale);
                using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * show)) };
                canvas.DrawImage(image, 0, 0, Drawing.Smooth, paint);
                // This balances the Save before the early return. Lean is not applied to shape
                // images.
                canvas.Restore();
                return;
            }
        }

        // Rotations under 0.05 are skipped.
        double lean = style.CursorLeans ? track.Lean(time) : 0;
        if (Math.Abs(lean) > 0.05)
            canvas.RotateDegrees((float)-lean);
        CursorArt.Arrow(canvas, artSize, show);
        canvas.Restore();
    }

    /// <summary>
    /// A copy of the frame with the active blur regions and <see cref="Callout"/>s drawn in, or
    /// <c>null</c> when none is active.
    /// </summary>
    static SKImage? Prepare(SKImage source, double time, RenderPlan plan)
    {
        // Blur regions and callouts are drawn at the source's pixel size, so they scale and blur
        // along with the picture in Scene.
        ProjectStyle style = plan.Style;
        List<BlurRegion> regions = style.Blurs.Where(r => r.IsActive(time)).ToList();
        bool markings = style.Callouts.Any(c => c.IsActive(time));
        if (regions.Count == 0 && !markings) return null;

        var spixel = new SKSize(source.Width, source.Height);
        using var surface = SKSurface.Create(new SKImageInfo(source.Width, source.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;
        canvas.DrawImage(source, 0, 0);

        foreach (BlurRegion region in regions)
        {
            SKRect placed = Drawing.Down(region.Rect(new SizeD(spixel.Width, spixel.Height)), spixel.Height);
            // Regions under 2 pixels, and regions for which Subset yields nothing, are skipped.
            if (placed.Width < 2 || placed.Height < 2) continue;
            var target = SKRectI.Round(placed);
            using SKImage? piece = source.Subset(target);
            if (piece is null) continue;

            canvas.Save();
            // The corner radius is at most 10, or a quarter of the shorter side if that is
            // smaller.
            float corner = Math.Min(10, Math.Min(placed.Width, placed.Height) / 4);
            using (var clip = new SKRoundRect(placed, corner))
                canvas.ClipRoundRect(clip, antialias: true);
            if (region.Kind == BlurKind.FrostedGlass)
            {
                // Sized against the recording's pixel width, so a smaller preview blurs as much as the export.
                float sigma = (float)Math.Max(14, 0.012 * PixelWidth(plan, spixel)) * spixel.Width / (float)PixelWidth(plan, spixel);
                using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
                canvas.DrawImage(piece, target.Left, target.Top, paint);
            }
            else
            {
                float sigma = (float)Math.Max(14, 0.018 * PixelWidth(plan, spixel)) * spixel.Width / (float)PixelWidth(plan, spixel);
                // Sigma is the block size here. w and h count the blocks, rounded up, so the
                // enlarged copy can overhang the region, and the rounded clip trims it.
                int w = Math.Max(1, (int)Math.Ceiling(target.Width / sigma));
                int h = Math.Max(1, (int)Math.Ceiling(target.Height / sigma));
                using var small = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
                // Downsample, then scale back up with nearest sampling.
                small.Canvas.DrawImage(piece, SKRect.Create(target.Width / sigma, target.Height / sigma),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                using SKImage reduced = small.Snapshot();
                canvas.DrawImage(reduced, SKRect.Create(w, h),
                    SKRect.Create(target.Left, target.Top, w * sigma, h * sigma),
                    new SKSamplingOptions(SKFilterMode.Nearest));
            }
            canvas.Restore();
        }

        if (markings)
            CalloutRenderer.Composite(canvas, style.Callouts, time, spixel,
                plan.RecordingScale * spixel.Width / Math.Max(PixelWidth(plan, spixel), 1));
        return surface.Snapshot();
    }

    /// <summary>The recording's own pixel width, or the image's width when it is not known.</summary>
    static double PixelWidth(RenderPlan plan, SKSize size) =>
        plan.SourcePixelWidth > 0 ? plan.SourcePixelWidth : size.Width;

    /// <summary>Draws the captions, shortcuts and text that appear at the recording time.</summary>
    public static void Overlays(SKCanvas canvas, double time, RenderPlan plan, SKSize size, double opacity)
    {
        // Returns early when the opacity is near zero or there is nothing to draw.
        if (opacity <= 0.001) return;
        ProjectStyle style = plan.Style;
        if (!(style.ShowCaptions && style.Captions.Count > 0 || plan.Shortcuts.Count > 0
            || style.Texts.Count > 0)) return;

        canvas.Save();
        // Below full opacity, a layer fades the overlays as one group, so overlapping parts do not
        // compound their transparency.
        bool fading = opacity < 0.999;
        if (fading)
        {
            using var layer = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity)) };
            canvas.SaveLayer(layer);
        }
        if (style.ShowCaptions && style.Captions.Count > 0)
            CaptionRenderer.Composite(canvas, style.Captions, time, style, size);
        if (plan.Shortcuts.Count > 0)
            ShortcutRenderer.Composite(canvas, plan.Shortcuts, time, style, size);
        foreach (TextOverlay text in style.Texts)
        {
            TextAppearance appearance = TextAnimator.Appearance(text, time);
            if (appearance is not null)
                TextRenderer.Composite(canvas, text, appearance, size, style.FontFamily);
        }
        // This extra Restore pops the layer. The final Restore pops the outer Save.
        if (fading)
            canvas.Restore();
        canvas.Restore();
    }
}
