using TorveTra.Core;

namespace TorveTra.Rendering;

internal readonly partial struct Shot
{
    /// <summary>
    /// Where a canvas point (y up) lands on the screen. A tilted camera turns the picture in depth
    /// around the point it watches, seen from a distance of 1.6 times the longer side.
    /// </summary>
    public PointD Project(PointD point)
    {
        var at = View.Apply(point);
        if (!IsTilted) return at;
        var pivot = View.Apply(_pivot);
        var turned = Perspective.Project(new PointD(at.X - pivot.X, at.Y - pivot.Y), Camera.Yaw, Camera.Pitch, _distance);
        return new PointD(pivot.X + turned.X, pivot.Y + turned.Y);
    }
}
