/*
 * Describes a tile that maps its Source rectangle onto a box placed by Center, Width, Height and
 * Angle. Fading multiplies Opacity and leaves all of the geometry untouched.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedTile。immutable owner。
    /// 矩形叠底：Source 缩放 + 旋转 + alpha 衰减到目标矩形（Center / Width / Height / Angle）。
    /// </summary>
    public sealed record TileLayer(
        (double X, double Y) Center,
        double Width,
        double Height,
        double Angle,
        MotionRect Source
    ) : AnimationLayer
    {
        public double Opacity { get; init; } = 1.0;

        public override AnimationLayer Fading(double factor)
        {
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            // Factors compound, so fading by 0.5 twice gives an Opacity of 0.25.
            return this with { Opacity = Opacity * factor };
        }
    }
}
