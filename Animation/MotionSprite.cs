/*
 * Immutable state for one drawn element: the constructor sets part, box and opacity, and the other
 * effects come only from init, staying at their defaults otherwise.
 */
namespace TorveTra.Animation
{
    public readonly record struct MotionSprite(MotionPart Part, MotionRect Box, double Opacity)
    {
        public double Radius { get; init; }
        public double Angle { get; init; }
        public double Blur { get; init; }
        public double Hole { get; init; }
        public MotionRect Crop { get; init; }
        public MotionRect? Clip { get; init; }
    }
}
