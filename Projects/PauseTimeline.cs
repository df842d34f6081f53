using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Projects;

/// <summary>
/// Where a recording stood in its pauses.
/// </summary>
public sealed class PauseTimeline
{
    private readonly List<Pause> _pauses = new();

    /// <summary>
    /// The recording's pauses, in order. A pause still in force has no end.
    /// </summary>
    public IReadOnlyList<Pause> Pauses => _pauses;

    /// <summary>
    /// Whether the last pause is still in force, so the recording stands still
    /// right now.
    /// </summary>
    public bool IsPaused => _pauses.Count > 0 && _pauses[^1].End is null;

    /// <summary>
    /// Pauses the recording at a time, unless it already stands still.
    /// </summary>
    public void PauseAt(double time)
    {
        if (!IsPaused)
        {
            _pauses.Add(new Pause(time, null));
        }
    }

    /// <summary>
    /// Resumes the recording at a time, where a pause is in force.
    /// </summary>
    public void ResumeAt(double time)
    {
        if (!IsPaused)
        {
            return;
        }

        var last = _pauses.Count - 1;
        _pauses[last] = _pauses[last] with { End = Math.Max(time, _pauses[last].Start) };
    }

    /// <summary>
    /// The seconds the recording has been paused by a click time — the pauses
    /// wholly or partly behind it.
    /// </summary>
    public double PausedDuration(double time) =>
        _pauses
            .Where(p => p.Start < time)
            .Sum(p => Math.Min(p.End ?? time, time) - p.Start);

    /// <summary>
    /// Where a click time sits once the pauses are cut out — the time the clip
    /// has on its own single timeline. <c>null</c> when it sits inside one.
    /// </summary>
    public double? Continuous(double time) =>
        _pauses.Any(p => time >= p.Start && time < (p.End ?? double.PositiveInfinity))
            ? null
            : time - PausedDuration(time);

    /// <summary>
    /// Where a click time sits once the pauses are cut out, even inside one.
    /// </summary>
    public double ContinuousClamped(double time) => time - PausedDuration(time);

    /// <summary>
    /// The seconds between a start and an end that fell in no pause.
    /// </summary>
    public double ActiveDuration(double start, double now) =>
        Math.Max(0, now - start - (PausedDuration(now) - PausedDuration(start)));

    /// <param name="Start">The click second the recording last stood still.</param>
    /// <param name="End">
    /// The click second it last stood still no longer, <c>null</c> while the
    /// pause is still in force.
    /// </param>
    public sealed record Pause(double Start, double? End);
}
