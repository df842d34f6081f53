using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Core;

/// <summary>
/// Turns click data into ZoomSegments: one tween into the action, a steady hold while it is on
/// screen, and one cut back only when the clicking actually stops.
/// </summary>
public static class ZoomPlanner
{
    /// <summary>
    /// Automatic zooms derived from raw clicks, one segment per burst. Edits go through
    /// <see cref="Segments"/>, which accepts the richer shape directly.
    /// </summary>
    public static List<ZoomSegment> Plan(IEnumerable<Click> clicks, double duration, ZoomSettings settings)
    {
        if (duration <= 0 || settings.Depth <= 1.001)
            return new List<ZoomSegment>();

        // Clicks outside the clip are left out.
        var ordered = clicks
            .Where(c => c.Time >= 0 && c.Time <= duration)
            .OrderBy(c => c.Time)
            .ToList();

        // Hold, transition, lead-in and merge gap together: how far apart two clicks may be and still
        // share a zoom.
        var merge = settings.Hold + settings.Transition + settings.LeadIn + settings.MergeGap;
        var groups = new List<List<Click>>();
        foreach (var click in ordered)
        {
            if (groups.Count > 0 && click.Time - groups[^1][^1].Time <= merge)
                groups[^1].Add(click);
            else
                groups.Add(new List<Click> { click });
        }

        var segments = new List<ZoomSegment>();

        foreach (var cluster in groups)
        {
            var first = cluster[0];
            var last = cluster[^1];

            // A zoom starts no earlier than the end of the previous one.
            var start = Math.Max(
                segments.Count > 0 ? segments[^1].ZoomOutEnd : 0,
                first.Time - settings.LeadIn);
            var remaining = duration - start;
            if (remaining < 0.5) continue;

            var walk = Math.Min(settings.Transition, remaining / 2);
            var zoomInEnd = start + walk;
            var zoomOutStart = Math.Min(Math.Max(last.Time + settings.Hold, zoomInEnd), duration - walk);
            var zoomOutEnd = zoomOutStart + walk;

            var segment = new ZoomSegment
            {
                ZoomInStart = start,
                ZoomInEnd = zoomInEnd,
                ZoomOutStart = zoomOutStart,
                ZoomOutEnd = zoomOutEnd,
                Scale = settings.Depth,
                Focus = FocusOf(first),
                ClickTimes = cluster.Select(c => c.Time).ToList(),
            };

            // Pan to the follow-up clicks, skipping the ones that stay close to the current focus.
            AddPans(segment, cluster.Skip(1), settings);
            segments.Add(segment);
        }

        return segments;
    }

    /// <summary>
    /// A zoom per edit.
    /// </summary>
    /// <param name="pointer">
    /// Where the pointer is at a given time, for an edit that came with no focus and has no clicks
    /// inside it.
    /// </param>
    public static List<ZoomSegment> Segments(
        IEnumerable<ZoomEdit> zooms,
        IEnumerable<Click> clicks,
        Func<double, FocusPoint?> pointer,
        double duration,
        ZoomSettings settings)
    {
        var ordered = clicks.OrderBy(c => c.Time).ToList();
        var segments = new List<ZoomSegment>();

        foreach (var zoom in zooms.OrderBy(z => z.Start))
        {
            var start = Math.Max(zoom.Start, 0);
            var end = Math.Min(zoom.End, duration);
            var depth = zoom.Depth ?? settings.Depth;
            if (end - start < 0.1 || depth <= 1.001) continue;

            // One walk in and one out, each at most half the zoom.
            var walk = Math.Min(settings.Transition, (end - start) / 2);
            var inside = ordered.Where(c => c.Time >= start && c.Time < end).ToList();

            var segment = new ZoomSegment
            {
                ZoomInStart = start,
                ZoomInEnd = start + walk,
                ZoomOutStart = end - walk,
                ZoomOutEnd = end,
                Scale = depth,
                Focus = FocusPoint.Center,
                ClickTimes = inside.Select(c => c.Time).ToList(),
            };

            if (zoom.Focus is { } focus)
                segment.Focus = new FocusPoint(Math.Min(Math.Max(focus.X, 0), 1), Math.Min(Math.Max(focus.Y, 0), 1));
            else if (inside.Count > 0)
            {
                // The clicks inside the zoom give it its focus and its pans.
                segment.Focus = FocusOf(inside[0]);
                AddPans(segment, inside.Skip(1), settings);
            }
            else
                // No clicks here: frame where the pointer is once the zoom has landed.
                segment.Focus = pointer.Invoke(start + walk) ?? FocusPoint.Center;

            segments.Add(segment);
        }

        return segments;
    }

    static void AddPans(ZoomSegment segment, IEnumerable<Click> clicks, ZoomSettings settings)
    {
        var resting = segment.Focus;
        foreach (var click in clicks)
        {
            var target = FocusOf(click);
            var visible = settings.PanThreshold * 2 / segment.Scale;
            if (Math.Abs(target.X - resting.X) < visible && Math.Abs(target.Y - resting.Y) < visible)
                continue;

            var panStart = Math.Min(Math.Max(click.Time - settings.PanLead, segment.ZoomInStart), segment.ZoomOutStart);
            segment.Pans.Add(new ZoomSegment.Pan(panStart, settings.PanDuration, segment.FocusAt(panStart), target));
            resting = target;
        }
    }

    static FocusPoint FocusOf(Click click) => new(
        Math.Min(Math.Max(click.X, 0), 1),
        Math.Min(Math.Max(click.Y, 0), 1));
}
