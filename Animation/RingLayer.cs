/*
 * Describes a blurred ring of a given Radius, stroke Width and Blur around Center. Fading scales
 * only Alpha, so size, stroke and blur stay fixed.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedCocos2dRing。角色环 owner。
    /// 椭圆描边 + Width + Blur 糊化。
    /// Fading(factor) 透射到 Alpha。
    /// </summary>
    public sealed record RingLayer(
        (double X, double Y) Center,
        double Radius,
        double Alpha,
        double Width,
        double Blur
    ) : AnimationLayer
    {
        public override AnimationLayer Fading(double factor)
        {
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            return this with { Alpha = Alpha * factor };
        }
    }
}
