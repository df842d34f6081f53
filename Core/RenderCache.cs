namespace TorveTra.Core;

/// <summary>
/// What <see cref="RenderPlan.Make"/> works out slowly and can use again while the inputs stay
/// the same: the camera's placement and the cursor tracks.
/// </summary>
public sealed class RenderCache
{
    /// <summary>Everything a camera placement is planned from.</summary>
    public sealed record PlacementInputs(CameraTrack Camera, double CursorSmoothing, bool ShowCursor,
        double CameraSize, CameraShape CameraShape, CameraPlacement.Place Home, double Padding,
        SizeD Resolution, double Duration);

    private readonly object _lock = new();
    private (PlacementInputs Inputs, CameraPlacement Placement)? _placement;
    private readonly Dictionary<double, CursorTrack> _tracks = new();
    private CursorTrack? _unsmoothed;

    public CameraPlacement? Placement(PlacementInputs inputs)
    {
        lock (_lock) return _placement is { } p && p.Inputs == inputs ? p.Placement : null;
    }

    public void Remember(CameraPlacement placement, PlacementInputs inputs)
    {
        lock (_lock) _placement = (inputs, placement);
    }

    public CursorTrack? CursorTrackFor(double? stiffness)
    {
        lock (_lock) return stiffness is double s ? _tracks.GetValueOrDefault(s) : _unsmoothed;
    }

    public void Remember(CursorTrack track, double? stiffness)
    {
        lock (_lock)
        {
            if (stiffness is double s) _tracks[s] = track;
            else _unsmoothed = track;
        }
    }
}
