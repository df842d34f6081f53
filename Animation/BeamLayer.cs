/*
 * Declares a coloured glow line layer whose only behaviour beyond its data is scaling its alpha
 * when faded.
 */
namespace TorveTra.Animation;

/// <summary>由 From 到 To 的一道發光光束，帶顏色、透明度、寬度與模糊。</summary>
public sealed record BeamLayer(
    (double X, double Y) From,
    (double X, double Y) To,
    double Red,
    double Green,
    double Blue,
    double Alpha,
    double Width,
    double Blur) : AnimationLayer
{
    /// <summary>
    /// A factor of 0.9999 or more returns this same instance unchanged; any smaller factor returns
    /// a copy with the alpha scaled.
    /// </summary>
    public override AnimationLayer Fading(double factor) => factor >= 0.9999 ? this : this with { Alpha = Alpha * factor };
}
