using System.Globalization;

namespace TorveTra.Model;

/// <summary>
/// Building, moving and resizing zoom edits: operations on plain values that make
/// no file, device or engine reach.
/// </summary>
public static class ZoomEdits
{
    /// <summary>Which end of a zoom a resize touches; the other always stays put.</summary>
    public enum Edge
    {
        /// <summary>The moment the zoom begins.</summary>
        Start,

        /// <summary>The moment the zoom is fully out.</summary>
        End,
    }

    /// <summary>The recording's own automatic segments, numbered from zero the way the
    /// automatic zoom signal already reports them.</summary>
    public static List<ZoomEdit> Automatic(IEnumerable<ZoomSegment> segments) =>
        segments.Select((segment, index) => new ZoomEdit
        {
            Id = AutomaticId(index),
            Start = segment.ZoomInStart,
            End = segment.ZoomOutEnd,
        }).ToList();

    /// <summary>The fixed, stable identifier a recording's own automatic segment is numbered by.</summary>
    public static Guid AutomaticId(int index) =>
        Guid.Parse("a0000000-0000-4000-8000-" + index.ToString("x12", CultureInfo.InvariantCulture));

    /// <summary>
    /// Moves one zoom whole along the timeline, keeping its length as far as the room
    /// allows, clamped so it never escapes out of the project or crosses into a neighbor.
    /// </summary>
    /// <param name="zooms">Every zoom on the timeline right now; only <paramref name="id"/>'s own is changed.</param>
    /// <param name="id">Which zoom is being moved.</param>
    /// <param name="offset">How far from where it is right now to move it, project seconds.</param>
    /// <param name="duration">The project's total length, project seconds.</param>
    public static List<ZoomEdit> Moving(
        IEnumerable<ZoomEdit> zooms,
        Guid id,
        double offset,
        double duration)
    {
        var list = zooms.Select(z => z with { }).OrderBy(z => z.Start).ToList();
        var index = list.FindIndex(z => z.Id == id);
        if (index < 0)
        {
            return list;
        }

        var (lo, hi) = Room(index, list, duration);
        var length = Math.Min(list[index].End - list[index].Start, hi - lo);
        var start = Math.Min(Math.Max(list[index].Start + offset, lo), hi - length);
        list[index].Start = start;
        list[index].End = start + length;
        return list;
    }

    /// <summary>
    /// Pulls one edge of a zoom to the scrub head, clamped so that edge can neither
    /// press into its own opposite end nor cross into a neighbor.
    /// </summary>
    /// <param name="zooms">Every zoom on the timeline right now; only <paramref name="id"/>'s own is changed.</param>
    /// <param name="id">Which zoom is being resized.</param>
    /// <param name="edge">Which end of it the scrub head is dragging.</param>
    /// <param name="time">Where the scrub head is right now, project seconds.</param>
    /// <param name="duration">The project's total length, project seconds.</param>
    public static List<ZoomEdit> Resizing(
        IEnumerable<ZoomEdit> zooms,
        Guid id,
        Edge edge,
        double time,
        double duration)
    {
        var list = zooms.Select(z => z with { }).OrderBy(z => z.Start).ToList();
        var index = list.FindIndex(z => z.Id == id);
        if (index < 0)
        {
            return list;
        }

        var (lo, hi) = Room(index, list, duration);
        if (edge == Edge.Start)
        {
            list[index].Start = Math.Max(Math.Min(time, list[index].End - ZoomEdit.MinimumLength), lo);
        }
        else
        {
            list[index].End = Math.Min(Math.Max(time, list[index].Start + ZoomEdit.MinimumLength), hi);
        }

        return list;
    }

    /// <summary>
    /// A new zoom edit a <see cref="ZoomEdit.NewLength"/> seconds long ahead of the scrub head,
    /// made only when the gap between the editor's existing zooms is at least
    /// <see cref="ZoomEdit.MinimumLength"/> wide.
    /// </summary>
    /// <remarks>
    /// A scrub head sitting inside an existing zoom already answers this gesture
    /// as “focus this one”; only a gap between zooms can grow a new one, and it
    /// grows to exactly the gap's own size when the gap itself is below
    /// <see cref="ZoomEdit.NewLength"/> long.
    /// </remarks>
    /// <param name="time">Where the scrub head is right now, project seconds.</param>
    /// <param name="zooms">Every zoom on the timeline right now.</param>
    /// <param name="duration">The project's total length, project seconds.</param>
    /// <returns>The new edit, or <see langword="null"/> when the scrub head is already inside one of <paramref name="zooms"/> or the gap is too narrow.</returns>
    public static ZoomEdit? Adding(double time, IReadOnlyList<ZoomEdit> zooms, double duration)
    {
        time = Math.Clamp(time, 0, duration);
        if (zooms.Any(z => z.Contains(time)))
        {
            return null;
        }

        var lo = zooms.Where(z => z.End <= time).Select(z => z.End).DefaultIfEmpty(0).Max();
        var hiCeiling = zooms.Where(z => z.Start > time).Select(z => z.Start).DefaultIfEmpty(duration).Min();
        var hi = Math.Min(time + ZoomEdit.NewLength, hiCeiling);
        var start = Math.Max(Math.Min(time, hi - ZoomEdit.NewLength), lo);
        return hi - start >= ZoomEdit.MinimumLength ? new ZoomEdit { Start = start, End = hi } : null;
    }

    /// <summary>The room a zoom has to move or grow in: up to its neighbors, or the project's own ends.</summary>
    private static (double Lo, double Hi) Room(int index, List<ZoomEdit> zooms, double duration)
    {
        var lo = index > 0 ? zooms[index - 1].End : 0;
        var hi = index + 1 < zooms.Count ? zooms[index + 1].Start : duration;
        return (lo, Math.Max(hi, lo));
    }
}
