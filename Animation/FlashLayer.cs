/*
 * Describes a white flash over Rect whose Alpha is scaled by fading. Factors at or above 0.9999
 * keep the current instance.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedFlash。release 白闪层 owner。
    /// Fading(factor) 透射到闪白层 alpha 衰减。
    /// </summary>
    public sealed record FlashLayer(MotionRect Rect, double Alpha) : AnimationLayer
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
