using TorveTra.Projects;

namespace TorveTra.Model;

/// <summary>
/// Turns where the author clicked into where the camera goes: one exchange per group of close
/// clicks, or one per author edit. Pure and touching no UI, so it can be tested on its own.
/// </summary>
public static class ZoomPlanner
{
    /// <summary>
    /// The guide's exchanges: clicks grouped so the camera does not bounce between two controls, each group one exchange.
    /// </summary>
    /// <param name="clicks">What the author clicked, in any order; only those within the recording's span count.</param>
    /// <param name="duration">How long the recording is; each exchange is fitted inside it.</param>
    /// <param name="settings">Supplies the grouping, approach and hold constants.</param>
    public static List<ZoomSegment> Plan(IEnumerable<Click> clicks, double duration, ZoomSettings settings)
    {
        if (!(duration > 0) || settings.Depth <= 1.001)
        {
            return new List<ZoomSegment>();
        }

        List<Click> ordered = clicks.Where(c => c.Time >= 0 && c.Time <= duration).OrderBy(c => c.Time).ToList();

        // How long the camera should sit on a control between two presses and still arrive again for
        // the next one. Anything further apart gets its own zoom.
        double grouping = settings.Hold + settings.Transition + settings.LeadIn + settings.MergeGap;
        List<List<Click>> groups = new List<List<Click>>();
        foreach (Click click in ordered)
        {
            if (groups.Count > 0 && click.Time - groups[groups.Count - 1][groups[groups.Count - 1].Count - 1].Time <= grouping)
            {
                groups[groups.Count - 1].Add(click);
            }
            else
            {
                groups.Add(new List<Click> { click });
            }
        }

        List<ZoomSegment> segments = new List<ZoomSegment>();
        foreach (List<Click> group in groups)
        {
            Click first = group[0];
            Click last = group[group.Count - 1];

            // Settle well ahead of the click: a press is only misaligned by whatever the camera had left to do.
            double inBegins = Math.Max(segments.Count > 0 ? segments[segments.Count - 1].ZoomOutEnd : 0.0, first.Time - settings.LeadIn);
            double remaining = duration - inBegins;
            if (remaining < 0.5)
            {
                continue;
            }

            double transition = Math.Min(settings.Transition, remaining / 2.0);
            double inEnd = inBegins + transition;
            double outBegins = Math.Min(Math.Max(last.Time + settings.Hold, inEnd), duration - transition);

            ZoomSegment segment = new ZoomSegment
            {
                ZoomInStart = inBegins,
                ZoomInEnd = inEnd,
                ZoomOutStart = outBegins,
                ZoomOutEnd = outBegins + transition,
                Scale = settings.Depth,
                Focus = FocusOf(first),
                ClickTimes = group.Select(c => c.Time).ToList()
            };

            AddPans(segment, group.Skip(1), settings);
            segments.Add(segment);
        }
        return segments;
    }

    /// <summary>
    /// The zoom as the author works with it: a region from an edit, its own depth and focus. An edit may
    /// cover no presses at all, which is the ordinary case rather than an error — the camera aims
    /// where the pointer is and waits.
    /// </summary>
    /// <param name="zooms">The author's regions: their span, and optionally their depth and focus.</param>
    /// <param name="clicks">What the author clicked, in any order; an edit takes those in its span.</param>
    /// <param name="pointer">Supplies where an edit with no focus and no clicks aims; asked at the end of its travel in.</param>
    /// <param name="duration">How long the recording is; regions are cut to it.</param>
    /// <param name="settings">Supplies the transition, the default depth and the camera-change constants.</param>
    public static List<ZoomSegment> Segments(IEnumerable<ZoomEdit> zooms, IEnumerable<Click> clicks, Func<double, FocusPoint?> pointer, double duration, ZoomSettings settings)
    {
        List<Click> ordered = clicks.OrderBy(c => c.Time).ToList();
        List<ZoomSegment> segments = new List<ZoomSegment>();
        foreach (ZoomEdit zoom in zooms.OrderBy(z => z.Start))
        {
            double start = Math.Max(zoom.Start, 0.0);
            double end = Math.Min(zoom.End, duration);
            double depth = zoom.Depth ?? settings.Depth;
            if (end - start < 0.1 || depth <= 1.001)
            {
                continue;
            }

            double transition = Math.Min(settings.Transition, (end - start) / 2.0);
            List<Click> inside = ordered.Where(c => c.Time >= start && c.Time < end).ToList();
            ZoomSegment segment = new ZoomSegment
            {
                ZoomInStart = start,
                ZoomInEnd = start + transition,
                ZoomOutStart = end - transition,
                ZoomOutEnd = end,
                Scale = depth,
                Focus = FocusPoint.Center,
                ClickTimes = inside.Select(c => c.Time).ToList()
            };
            if (zoom.Focus is FocusPoint focus)
            {
                segment.Focus = focus.Clamped();
            }
            else if (inside.Count > 0)
            {
                // No focus typed: hold on where the first click happened, and pan between successive
                // clicks the same way the automatic plan does.
                segment.Focus = FocusOf(inside[0]);
                AddPans(segment, inside.Skip(1), settings);
            }
            else
            {
                // Nothing clicked here yet either: hold on wherever the pointer is, so the region is
                // at least aimed at something rather than the middle of an empty screen.
                segment.Focus = pointer(start + transition) ?? FocusPoint.Center;
            }
            segments.Add(segment);
        }
        return segments;
    }

    /// <summary>
    /// Gives the segment a pan to each of its presses that is far enough from where the camera is
    /// already looking. This is what keeps a click that happens almost on top of an earlier one
    /// from moving the camera, and a run of nearby clicks from drifting one way and back.
    /// </summary>
    private static void AddPans(ZoomSegment segment, IEnumerable<Click> clicks, ZoomSettings settings)
    {
        FocusPoint aim = segment.Focus;
        foreach (Click click in clicks)
        {
            FocusPoint target = FocusOf(click);
            double threshold = settings.PanThreshold * 2.0 / segment.Scale;
            if (Math.Abs(target.X - aim.X) < threshold && Math.Abs(target.Y - aim.Y) < threshold)
            {
                continue;
            }
            double begins = Math.Min(Math.Max(click.Time - settings.PanLead, segment.ZoomInStart), segment.ZoomOutStart);
            segment.Pans.Add(new ZoomSegment.Pan(begins, settings.PanDuration, segment.FocusAt(begins), target));
            aim = target;
        }
    }

    private static FocusPoint FocusOf(Click click)
    {
        return new FocusPoint(click.X, click.Y).Clamped();
    }
}
