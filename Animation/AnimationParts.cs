/*
 * Describes the layers a rendered frame is drawn from, as immutable records. PictureLayer places
 * the picture in an upright box, and PhotoLayer draws it as a rotated, bordered photo. Fading and
 * Rounding return scaled copies made with with-expressions, so a shared layer is never changed by
 * them.
 */
using System;

namespace TorveTra.Animation;

/// <summary>
/// A layer of a produced frame. <see cref="Fading"/> scales its opacity; <see cref="Rounding"/> scales
/// its corner radius, where it has one.
/// </summary>
public abstract record AnimationLayer
{
    public abstract AnimationLayer Fading(double factor);
    /// <summary>
    /// Layers without a corner radius inherit this and return themselves unchanged.
    /// </summary>
    public virtual AnimationLayer Rounding(double factor) => this;
}

/// <summary>The picture drawn at <see cref="Box"/>.</summary>
public sealed record PictureLayer(MotionRect Box) : AnimationLayer
{
    public double Radius { get; init; }
    public double Card { get; init; }
    public double Inset { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>0..1, how pronounced the drop shadow under the card is.</summary>
    public double Shadow { get; init; }
    /// <summary>
    /// Unit scales the shadow's pixel sizes, so a Unit of 2 doubles both the blur and the drop.
    /// </summary>
    public double Unit { get; init; } = 1;
    public MotionRect Source { get; init; } = new(0, 0, 1, 1);
    public double? VisibleAbove { get; init; }
    public bool Darkens { get; init; }

    /// <summary>
    /// Blur runs from 6 to 16 units as Shadow goes from 0 to 1, and the drop is a third of it;
    /// Shadow 0.5 at Unit 2 gives a blur of 22 and a drop of about 7.33.
    /// </summary>
    public double ShadowBlur => (6 + 10 * Shadow) * Unit;
    public double ShadowDrop => ShadowBlur / 3;

    /// <summary>
    /// A factor of 0.9999 or more returns the same instance, so no copy is made, and factors above
    /// 1 never brighten.
    /// </summary>
    public override AnimationLayer Fading(double factor) =>
        factor >= 0.9999 ? this : this with { Opacity = Opacity * factor };
    public override AnimationLayer Rounding(double factor) =>
        factor >= 0.9999 ? this : this with { Radius = Radius * factor };
}

/// <summary>
/// The picture as a photo centered at <see cref="Center"/>, <see cref="Width"/> by <see cref="Height"/>
/// and turned by <see cref="Angle"/>; <see cref="Inner"/> is the image inside its border.
/// </summary>
public sealed record PhotoLayer(
    (double X, double Y) Center, double Width, double Height, double Angle) : AnimationLayer
{
    public double Card { get; init; } = 1;
    public double Border { get; init; }
    public double Shadow { get; init; }
    public double Radius { get; init; }
    public double Opacity { get; init; } = 1;
    public double Unit { get; init; } = 1;

    /// <summary>The image's rect in its own coordinates — <see cref="Center"/> is the photo's center on screen.</summary>
    public MotionRect Inner
    {
        get
        {
            var clip = Border * Card;
            // Borders thicker than 8 units leave an extra bottom strip, 2.2 times the clip, that
            // shrinks only the image height. For example, Border 10, Card 1 and Unit 1 on a
            // 200x240 photo give a 180x198 image at (10,10).
            var stands = Border > 8 * Unit ? clip * 2.2 : 0;
            // Neither side of the image goes below 2 units.
            return new MotionRect(clip, clip, Math.Max(2 * Unit, Width - 2 * clip), Math.Max(2 * Unit, Height - 2 * clip - stands));
        }
    }

    /// <summary>0 when the photo isn't rounded — the clip is then Inner's plain rect.</summary>
    public double InnerRadius => Radius > 0.001 ? Math.Max(2 * Unit, Radius - 3 * Unit) : 0;

    /// <summary>
    /// Uses the same 0.9999 cutoff as PictureLayer, returning the same instance at or above it.
    /// </summary>
    public override AnimationLayer Fading(double factor) =>
        factor >= 0.9999 ? this : this with { Opacity = Opacity * factor };
    public override AnimationLayer Rounding(double factor) =>
        factor >= 0.9999 ? this : this with { Radius = Radius * factor };
}
