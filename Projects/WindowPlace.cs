/*
 * A value record pairing a window's identity with its bounds, exposed as a RectD.
 */
namespace TorveTra.Projects;

using TorveTra.Model;

/// <summary>
/// One tracked window's place: an identity (<see cref="Id"/>) and its bounds in desktop coordinates.
/// </summary>
public readonly record struct WindowPlace(int Id, double X, double Y, double Width, double Height)
{
    public RectD Rect => new RectD(X, Y, Width, Height);
}
