/*
 * Turns a capture animation into a full-screen transition that shrinks the whole frame into the
 * bottom-left reference card, or draws the hologram sweep. The entry point maps the transition to
 * a capture animation, builds a scene whose source is the full frame, and post-processes every
 * ExportAnimation layer with a corner-rounding ramp and a closing fade. The hologram is built
 * directly, with glitch noise seeded from the progress.
 */
using System.Linq;
using TorveTra.Model;

namespace TorveTra.Animation;

/// <summary>
/// 截取的「轉場」圖像工程：把致意（匯出）動畫重新鋪成「整個畫面 → 卡片」的全螢幕
/// 轉場，另有全息掃描效果。
/// </summary>
public static class CutAnimation
{
    /// <summary>進度 t 上一幀的整張影格（由底層往上）。</summary>
    public static System.Collections.Generic.IReadOnlyList<AnimationLayer> Layers(CutTransition transition, double width, double height, double progress)
    {
        double t = AnimationMath.Clamp(double.IsNaN(progress) ? 0 : progress);
        if (transition == CutTransition.Hologram)
        {
            return Hologram(width, height, t);
        }
        // Transitions that map to no capture animation produce an empty frame.
        if (TorveTra.Model.CutTransitions.Animation(transition) is not CaptureAnimation animation)
        {
            return System.Array.Empty<AnimationLayer>();
        }
        double unit = AnimationScene.UnitFor(width, height);
        MotionRect frame = new(0, 0, width, height);
        var scene = new AnimationScene(frame, AnimationScene.ReferenceCard(frame, height, unit), unit, IsFullScreen: true);
        // fade stays 1 until t = 0.8 and then falls smoothly to 0 at t = 1; round rises from 0 to
        // 1 over the first 15%.
        double fade = 1 - AnimationMath.Smoother((t - 0.8) / 0.2), round = AnimationMath.Smoother(t / 0.15);
        var list = new System.Collections.Generic.List<AnimationLayer>();
        list.AddRange(ExportAnimation.Layers(animation, scene, t).Select((AnimationLayer layer) => layer.Rounding(round).Fading(fade)));
        return list.AsReadOnly();
    }

    /// <summary>兩段：前 30% 全息干擾漸起、原圖淡出；之後一道光束由上往下掃過畫面。</summary>
    public static System.Collections.Generic.IReadOnlyList<AnimationLayer> Hologram(double width, double height, double p)
    {
        double unit = AnimationScene.UnitFor(width, height);
        MotionRect frame = new(0, 0, width, height);
        int seed = AnimationRandom.Seed(p);
        // For example, with a height of 900 and unit 1.8 the step is 900/5.4 ≈ 166.7.
        double step = height / (3 * unit);
        if (p < 0.3)
        {
            double flash = p / 0.3;
            // The glitch amplitude rises to 14 at p = 0.15 and returns to 0 at p = 0.3, truncated
            // to an integer.
            int offset = (int)(14 * System.Math.Sin(flash * System.Math.PI));
            return [new ShadeLayer(frame, 1), new PictureLayer(frame) { Opacity = 1 - flash, Unit = unit, Darkens = true },
                new HologramLayer(frame, flash, AnimationRandom.Glitch(seed, offset, unit), step)];
        }
        // center is the beam's y position, swept from the top to the bottom; intensity holds at 1
        // until p = 0.9 and then fades out.
        double eased = AnimationMath.EaseInOut((p - 0.3) / 0.7), center = height * eased, intensity = (1 - AnimationMath.Smoother((p - 0.9) / 0.1));
        return [
            new ShadeLayer(new MotionRect(0, center, width, height - center), 1),
            new HologramLayer(frame, AnimationRandom.Flicker(seed) * (1 - eased), AnimationRandom.Glitch(seed, 6, unit), step) { VisibleFrom = center },
            new BeamLayer((0, center), (width, center), 120, 240, 255, intensity, 2 * unit, 4 * unit)];
    }
}
