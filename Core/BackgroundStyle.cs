namespace TorveTra.Core;

public enum RenderPurpose { Preview, Export };

public static class RenderPurposeExtensions
{
    /// <summary>
    /// How many motion samples one frame is spread over: fewer for preview,
    /// more for export.
    /// </summary>
    public static int MotionSamples(this RenderPurpose purpose) => purpose switch
    {
        RenderPurpose.Preview => 4,
        _ => 8,
    };
}
