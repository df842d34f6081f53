/*
 * Plays the capture animations as a full-screen transition. The whole screen is the source box,
 * and the target is a reference card worked out from the screen size with a unit from the same
 * size. At passes these to CaptureAnimationFrames.At with full set, then applies a corner rounding
 * and a closing fade to every sprite it returns. Hologram skips that path and builds its own
 * screen-wide sprites.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace TorveTra.Core;

/// <summary>The fullscreen put-in of the post-capture transition screen — the card flying from the
/// captured screen to its place in the middle of the screen: the same CaptureAnimations playing
/// from a whole-screen start to the resting card.</summary>
public static class TransitionFrames
{
    /// <summary>The sprites at p ∈ [0,1] of the given animation, in screen points; the corner
    /// rounding settles over the first 15% and everything fades out between 0.8 and 1.</summary>
    public static IReadOnlyList<Sprite> At(CaptureAnimation animation, double width, double height, double p)
    {
        p = AnimationEasing.Clamp01(p);
        var k = CaptureAnimations.Unit(width, height);
        var frame = new AnimBox(0, 0, width, height);
        // The Hologram branch returns before the rounding and fade below, so it handles its own
        // fading.
        if (animation == CaptureAnimation.Hologram) return Hologram(frame, k, p);
        var card = CaptureAnimations.ReferenceCard(frame, height, k);
        // fade is 1 − Smoother((p − 0.8)/0.2), so at p = 0.9 it is 1 − Smoother(0.5).
        var fade = 1 - AnimationEasing.Smoother((p - 0.8) / 0.2);
        // round is Smoother(p / 0.15), the rounding over the first 15%.
        var round = AnimationEasing.Smoother(p / 0.15);
        return CaptureAnimationFrames.At(animation, frame, card, p, k, full: true)
                                     .Select(s => s.Rounding(round).Fading(fade)).ToList();
    }

    /// <summary>Hologram put-in recipe: the frozen frame dissolving into its projection (0–0.3),
    /// then the projector line sweeping down the screen while the projection fades (0.3–1).</summary>
    private static List<Sprite> Hologram(AnimBox frame, double k, double p)
    {
        var seed = AnimationRandom.Seed(p);
        // Same line value as the capture hologram, but measured against the screen height.
        var line = frame.Height / (3 * k);
        if (p < 0.3)
        {
            // The shade is listed first and stays under the crossfading picture and projection.
            var u = p / 0.3;
            return new List<Sprite>
            {
                new(SpriteKind.Shade, frame),
                new(SpriteKind.Picture, frame) { Opacity = 1 - u, Darkens = true },
                new(SpriteKind.Hologram, frame)
                {
                    Opacity = u,
                    Offsets = AnimationRandom.Glitch(seed, (int)(14 * Math.Sin(u * Math.PI)), k),
                    Lines = line
                }
            };
        }
        // e eases the line from the top of the screen (p = 0.3) to the bottom (p = 1). The shade
        // covers only the part below it, and the projection's opacity is scaled by 1 − e.
        var e = AnimationEasing.InOut((p - 0.3) / 0.7);
        var y = frame.Height * e;
        return new List<Sprite>
        {
            // the shade below the line
            new(SpriteKind.Shade, new AnimBox(0, y, frame.Width, frame.Height - y)),
            // the projection, visible from the line down
            new(SpriteKind.Hologram, frame)
            {
                Opacity = AnimationRandom.Flicker(seed) * (1 - e),
                Offsets = AnimationRandom.Glitch(seed, 6, k),
                Lines = line,
                VisibleFrom = y
            },
            // the projector line, fading out over the last 0.1
            CaptureAnimationFrames.Beam((0, y), (frame.Width, y), (120, 240, 255), 1 - AnimationEasing.Smoother((p - 0.9) / 0.1), 2 * k, 4 * k)
        };
    }

    /// <summary>The animations offered for the transition, in display order.</summary>
    public static IReadOnlyList<CaptureAnimation> Offered { get; } = new[]
    {
        CaptureAnimation.Flip, CaptureAnimation.Shatter, CaptureAnimation.Shutter,
        CaptureAnimation.Genie, CaptureAnimation.Polaroid, CaptureAnimation.Hologram
    };
}
