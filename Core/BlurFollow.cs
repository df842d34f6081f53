/*
 * Models one moving blur as a record whose box at any time comes from its tracked path, blended
 * linearly between points, plus offsets from the user's keyframes that either fade out within a
 * second or blend between close neighbours. AreaAt depends on Keyframes staying sorted by time,
 * which SetKeyframe and the JSON reader both restore after every change. Static helpers thin a
 * path, widen each box over its neighbours, and build and merge lost spans from per-moment flags.
 * The converter writes the path and lost spans as rounded raw number arrays, so unchanged data
 * saves to the same text. It reads defensively, dropping malformed parts and returning null when
 * the target or anchor can't be read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// One blur the user added: the target it covers, the box the user first drew, and the path that box takes
/// over the clip as a list of <see cref="BlurFrame"/> values in time order. It also records the spans where
/// the target was lost and the boxes the user refined by hand (see <see cref="Keyframes"/>), which correct
/// the path around their moments.
/// </summary>
[JsonConverter(typeof(BlurFollowConverter))]
public sealed record BlurFollow
{
    /// <summary>How far from its moment, in seconds, a keyframe's pull reaches.</summary>
    public const double Fade = 1;

    /// <summary>Keyframes at most this many seconds apart blend their corrections between them.</summary>
    public const double BlendGap = 2;

    /// <summary>Moments closer together than this, in seconds, count as the same one.</summary>
    public const double SameMoment = 0.05;

    public const double Jump = 0.001;

    /// <summary>What the blur covers.</summary>
    public BlurTarget Target { get; set; }

    /// <summary>The target whose follow is matched to a window of the window log.</summary>
    public const BlurTarget Matching = BlurTarget.Window;

    /// <summary>The manually-drawn starting box.</summary>
    public BlurFrame Anchor { get; set; }

    /// <summary>The window's number, kept for a window target only.</summary>
    public int? Window { get; set; }

    /// <summary>The list of covered boxes, in ascending time — may be empty until tracked.</summary>
    public List<BlurFrame> Path { get; set; } = [];

    /// <summary>The seconds-from-clip-start spans where no tracked object could be seen there.</summary>
    public List<BlurSpan> Lost { get; set; } = [];

    /// <summary>Keyframes are boxes the user refined at a specific time, sorted by time.</summary>
    public List<BlurFrame> Keyframes { get; set; } = [];

    /// <summary>A copy other code can change freely without changing this one.</summary>
    public BlurFollow Copy() => this with
    {
        Path = Path.ToList(),
        Lost = Lost.ToList(),
        Keyframes = Keyframes.ToList(),
    };

    /// <inheritdoc/>
    public bool Equals(BlurFollow? other) => other != null
        && Target == other.Target && Anchor == other.Anchor && Window == other.Window
        && Path.SequenceEqual(other.Path) && Lost.SequenceEqual(other.Lost) && Keyframes.SequenceEqual(other.Keyframes);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Target, Anchor, Window, Path.Count, Keyframes.Count);

    /// <summary>False for a window target, true for the others.</summary>
    public bool IsSeen => Target != BlurTarget.Window;

    /// <summary>The tracked part's box at a time — where the path says it is. Null when it isn't tracked.</summary>
    public RectD? PathAt(double time) => Interpolate(Path, time);

    /// <summary>
    /// The part's box at a time along a path: between two points a linear blend of their boxes, before the
    /// first point and after the last that point's box. Null on an empty path.
    /// </summary>
    public static RectD? Interpolate(IReadOnlyList<BlurFrame> path, double time)
    {
        // An empty path has no box, so PathAt reports the part as untracked and AreaAt falls back
        // to the anchor.
        if (path.Count == 0)
            return null;
        // Outside the path's time range the nearest end's box holds steady rather than
        // extrapolating; this also means the search below starts with path[0].Time < time <
        // path[^1].Time.
        if (time <= path[0].Time)
            return path[0].Rect;
        if (time >= path[^1].Time)
            return path[^1].Rect;
        // The binary search keeps path[lo].Time <= time < path[hi].Time, so it relies on the path
        // being in ascending time; with times 0, 1, 2 and time 1.5 it ends at lo = 1, hi = 2.
        int lo = 0, hi = path.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (path[mid].Time <= time)
                lo = mid;
            else
                hi = mid;
        }
        BlurFrame earlier = path[lo], later = path[hi];
        var span = later.Time - earlier.Time;
        // The fraction is how far time sits between the two points, so 1.5 between 1 and 2 gives
        // 0.5; a zero span returns the later box instead of dividing by zero.
        return span > 0 ? Lerp(earlier.Rect, later.Rect, (time - earlier.Time) / span) : later.Rect;
    }

    /// <summary>
    /// The part's whole box at a time — the path's box corrected by the keyframes. Each keyframe's correction
    /// is its box less the path's at its time, weighted by <see cref="Weight"/> of the distance to it; between
    /// two keyframes at most <see cref="BlendGap"/> apart the two corrections are blended linearly instead.
    /// Width and height never drop below 0.002. Falls back to <see cref="Anchor"/> when there's no path.
    /// </summary>
    public RectD AreaAt(double time)
    {
        // With no path there is nothing for keyframes to correct, so the drawn anchor is used
        // unchanged.
        if (PathAt(time) is not { } orbit)
            return Anchor.Rect;
        // The correction is added component by component, so a keyframe can shift the box and also
        // grow or shrink it; the 0.002 floor keeps a shrinking correction from producing an empty
        // or inverted box.
        var c = Correction(time);
        return new RectD(orbit.X + c.X, orbit.Y + c.Y,
            Math.Max(orbit.Width + c.Width, 0.002),
            Math.Max(orbit.Height + c.Height, 0.002));
    }

    /// <summary>
    /// Works out the offset to add to the path's box at a time from the keyframes around it, found
    /// in a single pass that assumes Keyframes is sorted by time.
    /// </summary>
    RectD Correction(double time)
    {
        // A keyframe's delta is how far the user's box differs from where the path put the part at
        // that keyframe's own time; with no path the delta is zero.
        RectD Delta(BlurFrame key) { var k = key.Rect; var orbit = PathAt(key.Time); return Minus(k, orbit ?? key.Rect); }
        if (Keyframes.Count == 0)
            return default;
        BlurFrame? earlier = null, later = null;
        // earlier ends as the last keyframe at or before time and later as the first at or after
        // it, so a keyframe exactly at time fills both.
        foreach (var key in Keyframes)
        {
            if (key.Time <= time)
                earlier = key;
            if (key.Time >= time && later == null)
                later = key;
        }
        if (earlier is { } e1)
        {
            if (later is { } l1)
            {
                // Equal means a keyframe sits exactly at this moment, so its correction applies in
                // full.
                if (e1 == l1)
                    return Delta(e1);
                // Close neighbours blend linearly so the correction walks from one to the other:
                // keys at 1 s and 2 s with time 1.25 give three quarters of the first delta plus a
                // quarter of the second. The 1e-9 floor only guards the division.
                if (l1.Time - e1.Time <= BlendGap)
                    return Lerp(Delta(e1), Delta(l1), (time - e1.Time) / Math.Max(l1.Time - e1.Time, 1e-9));
            }
        }
        // Farther-apart keyframes each pull on their own and fade with Weight, so the two are
        // summed: keys at 0 s and 5 s with time 0.5 give half the first key's delta and none of
        // the second.
        RectD result = default;
        if (earlier is { } e)
            result = Plus(result, Times(Delta(e), Weight(time - e.Time)));
        if (later is { } l)
            result = Plus(result, Times(Delta(l), Weight(l.Time - time)));
        return result;
    }

    /// <summary>
    /// How much a keyframe's pull counts for at a distance from its moment, 1 at its own point and 0 from
    /// <see cref="Fade"/> away — over a smoothstep, so it eases out rather than stopping dead at the edge.
    /// </summary>
    public static double Weight(double distance)
    {
        // Dividing by Fade scales distance so the pull ends at Fade seconds; the clamp also treats
        // a negative distance as 0, giving full weight.
        var d = Math.Clamp(distance / Fade, 0, 1);
        // One minus the smoothstep 3d² − 2d³: half the fade distance gives 0.5 and a quarter gives
        // 0.84375, with a flat slope at both 0 and 1.
        return 1 - d * d * (3 - 2 * d);
    }

    /// <summary>The keyframe at or nearest a time within <see cref="SameMoment"/>, if any.</summary>
    public BlurFrame? KeyframeAt(double time) => Keyframes
        .Where(k => Math.Abs(k.Time - time) <= SameMoment)
        .OrderBy(k => Math.Abs(k.Time - time))
        .Select(k => (BlurFrame?)k)
        .FirstOrDefault();

    /// <summary>Sets a time's keyframe — the user's hand, overriding whatever was there.</summary>
    public void SetKeyframe(RectD box, double time)
    {
        // Any keyframe within SameMoment of the new time is replaced, so setting twice near one
        // moment never leaves two keys there.
        Keyframes.RemoveAll(k => Math.Abs(k.Time - time) <= SameMoment);
        Keyframes.Add(BlurFrame.Of(time, box));
        // Correction finds the surrounding keys in one ordered pass, so the list must be re-sorted
        // after every insert.
        Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    /// <summary>Takes away a time's keyframe. Returns whether there was one.</summary>
    public bool RemoveKeyframe(double time) => Keyframes.RemoveAll(k => Math.Abs(k.Time - time) <= SameMoment) > 0;

    /// <summary>True when the path reaches from the start (its first frame no later than it) to the end.</summary>
    public bool Covers(double start, double end) =>
        Path.Count > 0 && Path[0].Time <= Math.Max(start, 0) + SameMoment && Path[^1].Time >= end - SameMoment;

    /// <summary>The first moment within [start, end] that falls in a lost span, else null.</summary>
    public double? FirstLost(double start, double end) => Lost
        .Where(s => s.End >= start && s.Start <= end)
        .OrderBy(s => s.Start)
        .Select(s => (double?)Math.Max(s.Start, start))
        .FirstOrDefault();

    /// <summary>
    /// The path-relevant inputs as a string, for checking whether a follow's cached path is still valid:
    /// the target, the anchor, the keyframes for targets other than a window, and the window for a window target.
    /// </summary>
    public string Request => string.Join("|", Target, Anchor,
        IsSeen ? string.Join(";", Keyframes) : "",
        Target == BlurTarget.Window ? Window : null);

    /// <summary>
    /// Component-wise blend of position and size; t is not clamped, so values outside 0 to 1
    /// extrapolate.
    /// </summary>
    public static RectD Lerp(RectD a, RectD b, double t) => new(
        a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Width + (b.Width - a.Width) * t, a.Height + (b.Height - a.Height) * t);

    /// <summary>
    /// Plus, Minus and Times treat a box as four plain numbers so keyframe deltas can be added,
    /// subtracted and scaled like vectors; their results are offsets rather than boxes on screen.
    /// </summary>
    static RectD Plus(RectD a, RectD b) => new(a.X + b.X, a.Y + b.Y, a.Width + b.Width, a.Height + b.Height);

    static RectD Minus(RectD a, RectD b) => new(a.X - b.X, a.Y - b.Y, a.Width - b.Width, a.Height - b.Height);

    static RectD Times(RectD a, double f) => new(a.X * f, a.Y * f, a.Width * f, a.Height * f);

    /// <summary>
    /// The path with the points the blend would draw anyway taken out. Keeps the path's ends, both points of
    /// any pair no more than 0.0015 seconds apart, and every point where <see cref="Interpolate"/> between the
    /// kept ones would otherwise be off by more than <paramref name="tolerance"/>.
    /// </summary>
    public static List<BlurFrame> Simplified(IReadOnlyList<BlurFrame> path, double tolerance = 0.0015)
    {
        // Two or fewer points are already just the ends, so a copy is returned.
        if (path.Count <= 2)
            return path.ToList();
        var keep = new bool[path.Count];
        // Both ends are always kept, and any pair at most 0.0015 s apart keeps both members, so
        // such close pairs survive thinning intact.
        keep[0] = keep[^1] = true;
        for (var i = 1; i < path.Count; i++)
            if (path[i].Time - path[i - 1].Time <= 0.0015)
                keep[i] = keep[i - 1] = true;
        // Each stretch between consecutive already-kept points becomes a work item; lastDrop holds
        // the index of the previous kept point, and a stretch is queued only when it has points
        // between its ends.
        var work = new Stack<(int From, int To)>();
        int lastDrop = 0;
        for (var i = 1; i < path.Count; i++)
        {
            if (keep[i])
            {
                if (i - lastDrop > 1)
                    work.Push((lastDrop, i));
                lastDrop = i;
            }
        }
        
        // Each stretch is tested against a straight blend between its ends; the point straying
        // most is kept and both halves are retried, until every dropped point lies within
        // tolerance. Example: ends at x 0 and 1 over 0 to 2 s, equal widths, and a middle point at
        // x 0.8 at 1 s deviates 0.3 and is kept.
        while (work.Count > 0)
        {
            var (first, last) = work.Pop();
            double worst = 0;
            int worstAt = -1;
            for (var i = first + 1; i < last; i++)
            {
                // Interpolate on just the two ends gives the line the blend would draw if every
                // point between them were dropped.
                var d = Deviation(Interpolate(new[] { path[first], path[last] }, path[i].Time)!.Value, path[i].Rect);
                if (d > worst)
                    (worst, worstAt) = (d, i);
            }
            if (worst <= tolerance || worstAt < 0)
                continue;
            keep[worstAt] = true;
            if (worstAt - first > 1)
                work.Push((first, worstAt));
            if (last - worstAt > 1)
                work.Push((worstAt, last));
        }
        // Kept points are copied in their original order, so the result stays in ascending time.
        var result = new List<BlurFrame>();
        for (var i = 0; i < path.Count; i++)
            if (keep[i])
                result.Add(path[i]);
        return result;
    }

    /// <summary>How far apart two boxes are, in frame units — edges and size taken together.</summary>
    public static double Deviation(RectD a, RectD b) =>
        Math.Max(Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)), Math.Max(Math.Abs(a.MaxX - b.MaxX), Math.Abs(a.MaxY - b.MaxY)));

    /// <summary>
    /// The path with each point's box grown to cover the boxes of up to <paramref name="reach"/> points on
    /// either side of it, walking outward only while the gap between neighbouring points is wider than
    /// 0.0015 seconds.
    /// </summary>
    public static List<BlurFrame> Covering(IReadOnlyList<BlurFrame> path, int reach = 1)
    {
        // Each output point keeps its own time; only its box grows.
        var result = new List<BlurFrame>(path.Count);
        for (var i = 0; i < path.Count; i++)
        {
            var cover = path[i].Rect;
            // Walking backward stops at the first gap of 0.0015 s or less, so a point never
            // absorbs a box across such a close pair; with reach 1 and gaps of 0.04 s, point i
            // covers the union of boxes i − 1, i and i + 1.
            for (var j = i - 1; j >= Math.Max(0, i - reach) && path[j + 1].Time - path[j].Time > 0.0015; j--)
                cover = cover.Union(path[j].Rect);
            // The forward walk mirrors the backward one, checking the gap between j − 1 and j
            // before taking box j.
            for (var j = i + 1; j <= Math.Min(path.Count - 1, i + reach) && path[j].Time - path[j - 1].Time > 0.0015; j++)
                cover = cover.Union(path[j].Rect);
            result.Add(BlurFrame.Of(path[i].Time, cover));
        }
        return result;
    }

    /// <summary>
    /// The spans of a per-moment flag, ending where the next one starts — or at <paramref name="end"/> for a
    /// flag still running when the search ran out of frames.
    /// </summary>
    public static List<BlurSpan> Spans(IEnumerable<(double Time, bool On)> moments, double end)
    {
        var result = new List<BlurSpan>();
        // from holds the time the current on-run began, or null while the flag is off.
        double? from = null;
        // Moments must come in time order; a run starts at its first on moment and ends at the
        // time of the first off moment after it, so (0, off), (1, on), (2, on), (3, off) gives the
        // span 1 to 3.
        foreach (var (time, on) in moments)
            if (on)
                from ??= time;
            else if (from is { } s)
            {
                result.Add(new BlurSpan(s, time));
                from = null;
            }
        // A run still on at the last moment ends at end, but never before its own start.
        if (from is { } last)
            result.Add(new BlurSpan(last, Math.Max(last, end)));
        return Merged(result);
    }

    /// <summary>Spans with their overlaps and touchings merged, ordered by where they start.</summary>
    public static List<BlurSpan> Merged(IEnumerable<BlurSpan> spans)
    {
        var result = new List<BlurSpan>();
        // Sorting by start means each span only needs checking against the last merged one.
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            // Spans within 1e-6 s of touching are joined, keeping the later end, so 1 to 3 and 3
            // to 5 become 1 to 5, and a span wholly inside another is absorbed.
            if (result.Count > 0 && span.Start <= result[^1].End + 1e-6)
                result[^1] = result[^1] with { End = Math.Max(result[^1].End, span.End) };
            else
                result.Add(span);
        }
        return result;
    }
}

/// <summary>
/// How a follow is written to project JSON: the target as a word rather than a number, the boxes as
/// little objects, the path as flat fixed-precision numbers, and the lost spans as one two-number array
/// each with at most four decimals. Fixed precision keeps saved files byte-stable, so a save that changes
/// nothing doesn't dirty the project. A follow with no target or no anchor reads back as none.
/// </summary>
public sealed class BlurFollowConverter : JsonConverter<BlurFollow?>
{
    /// <summary>
    /// With HandleNull set, the converter sees JSON null too: Read returns null for it and Write
    /// writes null for a null follow.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Reads properties in any order and skips unknown ones; a missing or unreadable target or
    /// anchor makes the whole follow null, while a bad path, lost list or keyframe only loses that
    /// part.
    /// </summary>
    public override BlurFollow? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Anything other than an object is skipped whole so the outer reader ends up just past it.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }
        BlurTarget? target = null;
        BlurFrame? anchor = null;
        var follow = new BlurFollow();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            // Inside the object loop the current token is a property name, and the following Read
            // moves to its value.
            var name = reader.GetString() ?? "";
            reader.Read();
            switch (name)
            {
                case "target":
                    // Only the three known words map to targets; any other string or a non-string
                    // leaves target null, which makes the result null.
                    target = reader.TokenType == JsonTokenType.String
                        ? reader.GetString() switch { "window" => BlurTarget.Window, "face" => BlurTarget.Face, "area" => BlurTarget.Area, _ => (BlurTarget?)null }
                        : null;
                    // Skipping after a non-string consumes a nested object or array so the loop
                    // resumes at the next property name.
                    if (reader.TokenType != JsonTokenType.String) reader.Skip();
                    break;
                case "anchor":
                    anchor = Box(ref reader);
                    break;
                case "window":
                    // A numeric window is read as a double and truncated to int; any other value
                    // leaves Window null.
                    follow.Window = reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var w) ? (int)w : null;
                    if (reader.TokenType != JsonTokenType.Number) reader.Skip();
                    break;
                case "path":
                    {
                        // A path with any non-number or non-finite entry, or one going back in time, reads back as empty.
                        var numbers = Numbers(ref reader) ?? [];
                        List<BlurFrame> path = [];
                        // Numbers are taken five at a time as time, x, y, width and height; a
                        // trailing group of fewer than five is ignored.
                        for (var i = 0; i + 4 < numbers.Count; i += 5)
                        {
                            if (path.Count > 0 && numbers[i] < path[^1].Time)
                            {
                                path.Clear();
                                break;
                            }
                            path.Add(new BlurFrame(numbers[i], numbers[i + 1], numbers[i + 2], numbers[i + 3], numbers[i + 4]));
                        }
                        follow.Path = path;
                        break;
                    }
                case "lost":
                    follow.Lost = [];
                    // A non-array value leaves Lost empty; inside an array, each entry must itself
                    // be a two-number array with end no earlier than start, and bad entries are
                    // dropped one by one without losing the rest.
                    if (reader.TokenType != JsonTokenType.StartArray) reader.Skip(); else while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        var pair = Numbers(ref reader);
                        if (pair is { Count: 2 } && pair[1] >= pair[0])
                            follow.Lost.Add(new BlurSpan(pair[0], pair[1]));
                    }
                    break;
                case "keyframes":
                    follow.Keyframes = [];
                    if (reader.TokenType != JsonTokenType.StartArray) reader.Skip(); else while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                        if (Box(ref reader) is { } key)
                            follow.Keyframes.Add(key);
                    // Keyframes with any missing or non-finite field were dropped above; the rest
                    // are re-sorted because Correction depends on time order.
                    follow.Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }
        // Window is kept only for a window target, matching what Write saves.
        return target is { } t && anchor is { } a
            ? follow with { Target = t, Anchor = a, Window = t == BlurTarget.Window ? follow.Window : null }
            : null;
    }

    /// <summary>
    /// Reads one box object, returning null unless time, x, y, width and height are all present as
    /// finite numbers; a repeated name keeps its last value.
    /// </summary>
    static BlurFrame? Box(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }
        double? time = null, x = null, y = null, width = null, height = null;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString() ?? "";
            reader.Read();
            // Non-numbers and non-finite numbers count as absent, which makes the box null when
            // that field is one of the five.
            double? value = reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var n) && double.IsFinite(n) ? n : null;
            // Nested objects and arrays are skipped so the loop stays at this object's depth.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                reader.Skip();
            switch (name)
            {
                case "time": time = value; break;
                case "x": x = value; break;
                case "y": y = value; break;
                case "width": width = value; break;
                case "height": height = value; break;
            }
        }
        return time is { } t && x is { } left && y is { } top && width is { } w && height is { } h
            ? new BlurFrame(t, left, top, w, h)
            : null;
    }

    /// <summary>
    /// Returns the array's numbers, or null when the value isn't an array or holds any entry that
    /// isn't a finite number; the whole value is still consumed so reading continues after it.
    /// </summary>
    internal static List<double>? Numbers(ref Utf8JsonReader reader)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return null;
        }
        var values = new List<double>();
        var all = true;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var n) && double.IsFinite(n))
                values.Add(n);
            else
            {
                all = false;
                reader.Skip();
            }
        return all ? values : null;
    }

    /// <summary>
    /// Writes the properties in a fixed order so an unchanged follow always produces the same text.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, BlurFollow? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // Any target other than Window or Face is written as area.
        writer.WriteString("target", value.Target switch { BlurTarget.Window => "window", BlurTarget.Face => "face", _ => "area" });
        writer.WritePropertyName("anchor");
        Box(writer, value.Anchor);
        // A window number is written only for a window target, and only when it is set.
        if (value.Target == BlurTarget.Window && value.Window is { } window)
            writer.WriteNumber("window", window);
        writer.WritePropertyName("path");
        // The path is built as one flat array of five numbers per point; time is rounded to 4
        // decimals and the box to 5.
        var path = new StringBuilder("[");
        foreach (var point in value.Path)
        {
            if (path.Length > 1)
                path.Append(',');
            Append(path, point.Time, 4).Append(',');
            Append(path, point.X, 5).Append(',');
            Append(path, point.Y, 5).Append(',');
            Append(path, point.Width, 5).Append(',');
            Append(path, point.Height, 5);
        }
        // Passing true skips validation, so the text goes in exactly as Append formatted it.
        writer.WriteRawValue(path.Append(']').ToString(), true);
        writer.WritePropertyName("lost");
        var lost = new StringBuilder("[");
        foreach (var span in value.Lost)
        {
            if (lost.Length > 1)
                lost.Append(',');
            // Each lost span is a two-number array rounded to 4 decimals, the shape Read expects.
            lost.Append('[');
            Append(lost, span.Start, 4).Append(',');
            Append(lost, span.End, 4).Append(']');
        }
        writer.WriteRawValue(lost.Append(']').ToString(), true);
        writer.WritePropertyName("keyframes");
        writer.WriteStartArray();
        // Keyframes, like the anchor, go through Box, which writes full-precision numbers rather
        // than rounded ones.
        foreach (var key in value.Keyframes)
            Box(writer, key);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one box as an object with the five names the reading Box looks for.
    /// </summary>
    static void Box(Utf8JsonWriter writer, BlurFrame box)
    {
        writer.WriteStartObject();
        writer.WriteNumber("time", box.Time);
        writer.WriteNumber("x", box.X);
        writer.WriteNumber("y", box.Y);
        writer.WriteNumber("width", box.Width);
        writer.WriteNumber("height", box.Height);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A fixed number of decimals with no padding, so each saved file is the same bytes every time — and
    /// non-finite values, which would fail the whole save, are written as zero instead.
    /// </summary>
    internal static StringBuilder Append(StringBuilder text, double value, int decimals)
    {
        // Example: 1.23456 at 4 decimals rounds to 1.2346; NaN or infinity becomes 0 before
        // rounding.
        var number = Math.Round(double.IsFinite(value) ? value : 0, decimals);
        if (number == 0) number = 0; // rounding a small-magnitude value returns −0, which would print that way
        // The # pattern drops trailing zeros, so 2.5 prints as 2.5 and 3.0 as 3, and the invariant
        // culture always uses a dot as the decimal point.
        return text.Append(number.ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture));
    }
}

/// <summary>The strength chosen for Pixelate and Gaussian: how quickly the image comes apart as the slider rises.</summary>
public static class BlurLook
{
    /// <summary>What those commands play when the user has set no strength.</summary>
    public const double DefaultStrength = 0.5;

    /// <summary>
    /// How much finer each look comes out than the image calls for as the strength drops — twice the factor
    /// at the minimum, the same at the default, and half the factor at the maximum.
    /// </summary>
    public static double Factor(double? strength) => Math.Pow(2, 2 * (Math.Clamp(strength ?? DefaultStrength, 0, 1) - DefaultStrength));

    /// <summary>The blur's spread, in pixels.</summary>
    public static double Sigma(double pixelWidth, double? strength) => Math.Max(14, 0.012 * pixelWidth) * Factor(strength);

    /// <summary>The pixelation's block size, in pixels.</summary>
    public static double Cell(double pixelWidth, double? strength) => Math.Max(14, 0.018 * pixelWidth) * Factor(strength);
}
