/*
 * Describes the full-screen scan-line hologram over Box, with per-row Offsets and a Lines value.
 * Fading multiplies Opacity in the same way as the other layers.
 */
using System.Collections.Generic;

namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedHologram。全屏扫描全息底板 owner。
    /// 逐行位移 + 亮度扫描线；Bands=18 切条常量。
    /// Fading(factor) 透射到 Opacity；VisibleFrom 默认 -inf。
    /// </summary>
    public sealed record HologramLayer(
        MotionRect Box,
        double Opacity,
        IReadOnlyList<double> Offsets,
        double Lines
    ) : AnimationLayer
    {
        /// <summary>18 条切条常量。</summary>
        public const int Bands = 18;

        /// <summary>线对比度 210/255。</summary>
        public const double LineAlpha = 210.0 / 255.0;

        /// <summary>
        /// The default is negative infinity, and the with-expression in Fading keeps whatever value
        /// was set.
        /// </summary>
        public double VisibleFrom { get; init; } = double.NegativeInfinity;

        public override AnimationLayer Fading(double factor)
        {
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            // The with-expression copies Offsets by reference, so the faded copy shares the same
            // list.
            return this with { Opacity = Opacity * factor };
        }
    }
}
