using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Core;

/// <summary>
/// The cut list as a Premiere sequence sees it.  The original recording is one
/// timeline; the part that survives is another — it is the same picture with the
/// dead time taken out and opening padding added.  Everything that acts on the
/// sequence — the thumb strip, the waveform, the Silent Range ruler, the playhead
/// — lives on the output timeline, while the cuts we drew are positions in the
/// source.  The mapping between the two is how a track is laid against the sequence
/// and how the cut points read back out again.
///
/// Time runs in ticks — six hundred to the second.  Every edit boundary is snapped
/// to a whole tick, here, once, so that the two timelines keep agreeing.
///
/// Immutable, like every other model value in the app.
/// </summary>
public sealed class EditMap : IEquatable<EditMap>
{
    /// <summary>Ticks to the second.</summary>
    public const double Timescale = 600;

    /// <summary>
    /// One kept or sped part, on both clocks.  <see cref="Speed"/> is a property
    /// rather than a field: it is wholly pinned down by the lengths and speeds
    /// already here, so storing it could only ever disagree with them.
    /// </summary>
    public readonly record struct Range(
        double Start, double End, double OutputStart, double OutputLength,
        bool ContinuesPrevious = false)
    {
        public double Length => End - Start;
        public double OutputEnd => OutputStart + OutputLength;

        /// <summary>How much faster this part of the output plays than the recording it came from.</summary>
        public double Speed => OutputLength > 0 ? Length / OutputLength : 1;

        public bool IsFast => Speed > 2.001;
    }

    /// <summary>
    /// A boundary between two kept parts: where it falls on the output, where the
    /// source left off and resumed, and how long the output ran on each side of it.
    /// </summary>
    public readonly record struct Cut(double Time, double From, double To, double Before, double After);

    /// <summary>The kept parts, in order, each carrying the speed it plays at.</summary>
    public IReadOnlyList<Range> Ranges { get; }

    /// <summary>The still held at the head of the output, before <see cref="VideoStart"/>.</summary>
    public double Intro { get; }

    /// <summary>The still held at the foot of the output, after <see cref="VideoEnd"/>.</summary>
    public double Outro { get; }

    /// <summary>Length of the whole output, opening and closing padding included.</summary>
    public double Duration { get; }

    /// <summary>
    /// Output time where each boundary fell, with what each side of it lasted.  A
    /// boundary where one part runs straight on into the next in the source, only
    /// its speed changing, is not among these.
    /// </summary>
    public IReadOnlyList<Cut> Cuts { get; }

    /// <summary>Where the kept part of the output begins — after the opening still.</summary>
    public double VideoStart => Intro;

    /// <summary>Where it ends — before the closing still.</summary>
    public double VideoEnd => Duration - Outro;

    public EditMap(EditList edits, double sourceDuration, double intro = 0, double outro = 0)
    {
        double Seconds(long ticks) => ticks / Timescale;

        var kept = edits.Parts(sourceDuration)
            .Select(p => (s: Ticks(p.Start), e: Ticks(p.End), speed: p.Speed))
            .Where(p => p.e > p.s)
            .ToList();

        // Nothing left still has to leave a sequence that plays — a timeline built
        // empty comes out unplayable, so in practice the whole thing kept.
        if (kept.Count == 0) kept = [(0L, Math.Max(Ticks(sourceDuration), 1L), 1.0)];

        var opening = Math.Max(Ticks(intro), 0);
        var closing = Math.Max(Ticks(outro), 0);

        var ranges = new List<Range>();
        var outStart = opening;
        foreach (var (start, end, speed) in kept)
        {
            // The same formula the sequence is built from, so the two can only differ
            // by where the origin sits, which is the intro and nothing else.
            var outUnits = Math.Abs(speed - 1) < 1e-9
                ? end - start
                : Math.Max((long)Math.Round((end - start) / speed, MidpointRounding.AwayFromZero), 1);

            // A range that starts exactly where the previous one ended is the same
            // stretch of source carried on at another speed.
            var continues = ranges.Count > 0 && Ticks(ranges[^1].End) == start;

            ranges.Add(new Range(
                Seconds(start), Seconds(end),
                Seconds(outStart), Seconds(outUnits), continues));
            outStart += outUnits;
        }

        Ranges = ranges;
        Intro = Seconds(opening);
        Outro = Seconds(closing);
        Duration = Seconds(outStart + closing);

        var cuts = new List<Cut>();
        for (var i = 0; i + 1 < ranges.Count; i++)
        {
            var before = ranges[i];
            var after = ranges[i + 1];
            if (after.ContinuesPrevious) continue;   // a speed edit, not a place to cut

            cuts.Add(new Cut(
                after.OutputStart,                    // where the boundary left on the output
                before.End,                           // and so far on in the source
                after.Start,                          // from which it resumed
                before.OutputLength,                  // how long each stretch survived
                after.OutputLength));
        }

        Cuts = cuts;
    }

    /// <summary>A map with nothing taken out of it and no padding — the recording as it is.</summary>
    public static EditMap Identity(double duration) => new(new EditList(), duration);

    /// <summary>The kept part that <paramref name="output"/> falls in, or null inside the opening or closing still.</summary>
    public Range? RangeAtOutput(double output)
    {
        if (!(output >= VideoStart && output < VideoEnd)) return null;
        // Found by where each part starts, which sits on a whole tick: a frame right at a cut
        // belongs to the part after it.
        return Ranges.Last(r => r.OutputStart <= output);
    }

    /// <summary>Which source moment the frame an output time falls on is taken from.</summary>
    public double SourceTime(double output)
    {
        if (Ranges.Count == 0) return 0;

        // The part begun by then, found by its start on a whole tick, so a frame right at a cut is
        // taken from after it. In the opening still the clip has not begun yet, and the closing
        // still keeps holding the last frame rather than going dark.
        var r = Ranges.LastOrDefault(r => r.OutputStart <= output, Ranges[0]);
        return Math.Clamp(r.Start + (output - r.OutputStart) * r.Speed, r.Start, r.End);
    }

    /// <summary>
    /// Output time of a source moment.  A moment that was cut away belongs to no
    /// output, so it falls at the start of the stretch that followed it — which is
    /// where the playhead comes back on when you seek into a gap.
    /// </summary>
    public double OutputTime(double source)
    {
        foreach (var r in Ranges)
        {
            if (source < r.Start) return r.OutputStart;
            if (source <= r.End) return r.OutputStart + (source - r.Start) / r.Speed;
        }
        return VideoEnd;
    }

    /// <summary>Whether a point in the source survives into the output at all.</summary>
    public bool ContainsSource(double source) =>
        Ranges.Any(r => source >= r.Start && source <= r.End);

    /// <summary>Speed at which a point in the source is played.</summary>
    public double SpeedAtSource(double source)
    {
        foreach (var r in Ranges)
            if (source >= r.Start && source < r.End) return r.Speed;
        return 1;
    }

    /// <summary>Speed at which an output time is played.</summary>
    public double SpeedAtOutput(double output) => RangeAtOutput(output)?.Speed ?? 1;

    /// <summary>
    /// Stretches of the output playing fast, as output times — consecutive ones
    /// folded together.  Joined rather than left as they fall so the ruler reads as
    /// the single unbroken band it stands for.<br/>
    /// Opening and closing padding is reported here too.
    /// </summary>
    public List<Core.Span> QuietSpans
    {
        get
        {
            var spans = new List<Core.Span>();
            if (Intro > 0) spans.Add(new Core.Span(0, Intro));

            foreach (var r in Ranges.Where(r => r.IsFast))
            {
                // Joining on the output clock, like everything else here.
                if (spans.Count > 0 && Math.Abs(spans[^1].Upper - r.OutputStart) < 1e-9)
                    spans[^1] = new Core.Span(spans[^1].Lower, r.OutputEnd);
                else
                    spans.Add(new Core.Span(r.OutputStart, r.OutputEnd));
            }

            if (Outro > 0)
            {
                if (spans.Count > 0 && Math.Abs(spans[^1].Upper - VideoEnd) < 1e-9)
                    spans[^1] = new Core.Span(spans[^1].Lower, Duration);
                else
                    spans.Add(new Core.Span(VideoEnd, Duration));
            }
            return spans;
        }
    }

    public bool Equals(EditMap? other) =>
        other is not null
        && Ranges.SequenceEqual(other.Ranges)
        && Intro == other.Intro && Outro == other.Outro && Duration == other.Duration;

    public override bool Equals(object? obj) => Equals(obj as EditMap);

    public override int GetHashCode() => HashCode.Combine(Ranges.Count, Duration);

    internal static long Ticks(double value) => (long)Math.Round(value * Timescale, MidpointRounding.AwayFromZero);
}
