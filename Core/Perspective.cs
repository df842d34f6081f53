namespace TorveTra.Core;

/// <summary>
/// Orbits the camera off a point and flattens the result back: pitch about the horizontal,
/// then yaw about the vertical, then one-point perspective at the given distance.
/// </summary>
public static class Perspective
{
    public static PointD Project(PointD point, double yaw, double pitch, double distance)
    {
        var yawRad = yaw * Math.PI / 180.0;
        var pitchRad = pitch * Math.PI / 180.0;
        var x = point.X;
        var y = point.Y;
        var py = y * Math.Cos(pitchRad);
        var pz = -y * Math.Sin(pitchRad);
        var rx = x * Math.Cos(yawRad) - pz * Math.Sin(yawRad);
        var rz = x * Math.Sin(yawRad) + pz * Math.Cos(yawRad);
        var factor = distance / Math.Max(distance - rz, 1.0);
        return new PointD(rx * factor, py * factor);
    }
}
