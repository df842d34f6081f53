using System;
using System.Collections.Generic;

namespace TorveTra.Projects;

/// <summary>
/// Where a pointer's screen coordinates sit in the recorded video.
/// </summary>
/// <remarks>
/// The area the clip shows, and with it the scale and origin of a position on
/// it, can change over one recording. <see cref="At"/> says which area was
/// showing at a given second; <see cref="Map"/> puts a screen point there.
/// </remarks>
public sealed class PointerMapping(int videoWidth, int videoHeight)
{
    private readonly List<Area> _areas = [];

    /// <summary>
    /// The areas the clip showed, in time order.
    /// </summary>
    public IReadOnlyList<Area> Areas => this._areas;

    /// <summary>
    /// Notes the area the clip shows from a second on, unless it is the one
    /// already noted.
    /// </summary>
    public void Note(double time, double left, double top, double scale)
    {
        if (this._areas.Count > 0)
        {
            var last = this._areas[^1];
            if (last.Left == left && last.Top == top && Math.Abs(last.Scale - scale) < 1e-9)
            {
                return;
            }
        }

        this._areas.Add(new Area(time, left, top, scale));
    }

    /// <summary>
    /// The area the clip showed at a second, or the first one where the clip had
    /// not begun.
    /// </summary>
    public Area At(double time)
    {
        if (this._areas.Count == 0)
        {
            return new Area(0, 0, 0, 1);
        }

        var lo = 0;
        var hi = this._areas.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (this._areas[mid].Time <= time)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return this._areas[Math.Max(lo - 1, 0)];
    }

    /// <summary>
    /// The fraction of the clip's width and height a screen point at a second
    /// falls at.
    /// </summary>
    public (double X, double Y) Map(double time, double x, double y)
    {
        var area = this.At(time);
        return (
            (x - area.Left) * area.Scale / Math.Max(videoWidth, 1),
            (y - area.Top) * area.Scale / Math.Max(videoHeight, 1));
    }

    /// <summary>
    /// One stretch of the clip: from a second on, the clip showed the desktop
    /// rectangle whose upper left corner was at these screen coordinates, and a
    /// screen pixel was this many clip pixels.
    /// </summary>
    /// <param name="Time">The second the clip showed this area from.</param>
    /// <param name="Left">The screen x the clip's area began at.</param>
    /// <param name="Top">The screen y the clip's area began at.</param>
    /// <param name="Scale">The clip's pixels a screen pixel became.</param>
    public readonly record struct Area(double Time, double Left, double Top, double Scale);
}
