/*
 * Describes the backdrop as an immutable record: a rounded box with a fixed-strength shadow.
 * Fading scales Opacity and Rounding scales Radius, and each returns a new copy made with a
 * with-expression.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedBackdrop。immutable owner。
    /// 圆角矩形 + 灰色阴影（alpha 60/255）— backdrop。
    /// Fading 调光 Opacity；Rounding 缩放 Radius。
    /// </summary>
    public sealed record BackLayer(MotionRect Box, double Radius) : AnimationLayer
    {
        /// <summary>(60, 60, 60)/255 ≈ 0.235。</summary>
        public const double ShadowAlpha = 60.0 / 255.0;

        /// <summary>
        /// 梯度因子，默认 1.0。
        /// </summary>
        public double Unit { get; init; } = 1.0;

        public double Opacity { get; init; } = 1.0;

        public override AnimationLayer Fading(double factor)
        {
            // Any factor of 0.9999 or more counts as no change and returns this same instance, so
            // repeated near-full factors never alter Opacity.
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            return this with { Opacity = Opacity * factor };
        }

        public override AnimationLayer Rounding(double factor)
        {
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            // Rounding and fading are independent, so a copy can carry a reduced Radius and a
            // reduced Opacity at once.
            return this with { Radius = Radius * factor };
        }
    }
}
