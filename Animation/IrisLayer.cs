/*
 * Describes the closing iris over Rect. Fading never scales the iris, and only a near-zero factor
 * replaces it.
 */
namespace TorveTra.Animation
{
    /// <summary>
    /// CanvasAnimatedIris。闭幕光圈 owner。
    /// Fading(factor) 近 0 时替换为 alpha 为 0 的 FlashLayer，其余情况保持不变。
    /// </summary>
    public sealed record IrisLayer(MotionRect Rect, (double X, double Y) Center, double Radius) : AnimationLayer
    {
        public override AnimationLayer Fading(double factor)
        {
            if (factor >= 0.9999) // ACL-MOTION-007
            {
                return this;
            }
            if (factor <= 0.0001) // ACL-MOTION-007
            {
                // A factor of 0.0001 or below yields a zero-alpha FlashLayer on the same Rect, so
                // Center and Radius are discarded.
                return new FlashLayer(this.Rect, 0.0);
            }
            return this;
        }
    }
}
