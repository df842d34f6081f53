/*
 * Immutable record with value equality that groups the geometry and picture size passed in
 * together.
 */
namespace TorveTra.Animation
{
    public readonly record struct MotionInput(
        MotionRect Screen,
        MotionRect Source,
        MotionRect Card,
        MotionRect CardFrame,
        bool CardOnRight,
        int PictureWidth,
        int PictureHeight)
    {
        /// <summary>
        /// The source must be strictly wider than 87.5% of the screen: on a 1920-wide screen the
        /// cutoff is 1680, so a 1700-wide source counts and a 1680-wide one does not.
        /// </summary>
        public bool FullScreen => Source.Width > Screen.Width * 0.875;
    }
}
