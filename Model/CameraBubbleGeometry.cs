using TorveTra.Utilities;

namespace TorveTra.Model;

/// <summary>
/// Where the camera bubble sits, and the corner its shape draws at.
/// </summary>
public static class CameraBubbleGeometry
{
    /// <summary>
    /// The rest-state bubble for a window, on <paramref name="style"/>'s own
    /// terms.
    ///
    /// <paramref name="style"/> contributes the bubble's *size* —
    /// <see cref="ProjectStyle.CameraSize"/>, clamped to 0.08–0.6 of the frame's
    /// shorter side — and the <em>shape</em>, which names the bubble's aspect.
    /// Place within the frame comes from <see cref="CameraPlacement.Place"/>.
    /// </summary>
    public static RectD Frame(ProjectStyle style, SizeD size)
        => Frame(style, size, new CameraPlacement.Place(style));

    /// <summary>
    /// The rest-state bubble, at the given <paramref name="place"/>.
    /// </summary>
    public static RectD Frame(ProjectStyle style, SizeD size, CameraPlacement.Place place)
    {
        var shorter = Math.Min(size.Width, size.Height);
        var scale = Math.Clamp(style.CameraSize, 0.08, 0.6);
        var height = scale * shorter;
        var width = height * OutputChoices.Aspect(style.CameraShape);
        var margin = 0.045 * shorter;

        var x = place.Horizontal switch
        {
            TextHorizontal.Leading => margin,
            TextHorizontal.Center => (size.Width - width) / 2,
            _ => size.Width - margin - width,
        };
        var y = place.Vertical switch
        {
            TextVertical.Top => margin,
            TextVertical.Middle => (size.Height - height) / 2,
            _ => size.Height - margin - height,
        };

        return new RectD(x, y, width, height);
    }

    /// <summary>
    /// The corner a shape's outline draws at, for a bubble that is
    /// <paramref name="height"/> tall.
    /// </summary>
    public static double Radius(CameraShape shape, double height) => shape switch
    {
        CameraShape.Circle => height / 2,
        CameraShape.Square => height * 0.2,
        _ => height * 0.12, // Squircle
    };
}
