/*
 * Describes a dark shade over Rect, and fading multiplies its Alpha. For example, an Alpha of 0.8
 * faded by 0.5 becomes 0.4.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedShade。release 暗化层 owner。
    /// Fading(factor) 透射到黑遮罩 alpha 衰减。
    /// </summary>
    public sealed record ShadeLayer(MotionRect Rect, double Alpha) : AnimationLayer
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
