namespace TorveTra.Core;

/// <summary>
/// The camera's day: where it sits, hour by hour, across the whole length of
/// the video. Chosen by <see cref="Plan"/>, glided between by
/// <see cref="Frame"/>, and inert when there is only one place to be.
/// </summary>
public sealed record CameraPlacement(IReadOnlyList<CameraPlacement.Move> Moves)
{
    /// <summary>
    /// Seconds the camera spends arriving at a new seat. Easing through this
    /// keeps every move of the day the exact length of the glide that makes
    /// it; the resting clock starts once the frame has arrived.
    /// </summary>
    public const double Glide = 0.5;

    /// <summary>
    /// Seconds ahead the camera looks for a point its seat is about to cover.
    /// It is how early a camera move forecasts that something worth sitting
    /// by is about to happen.
    /// </summary>
    public const double LookAhead = 0.8;

    /// <summary>
    /// The shortest a planned seat is held.
    /// </summary>
    public const double MinimumStay = 1.5;

    /// <summary>
    /// How long home must stay clear before the camera returns to it.
    /// Equal to <see cref="MinimumStay"/>.
    /// </summary>
    public const double ReturnAfter = 1.5;

    /// <summary>Seconds between the instants <see cref="Plan"/> samples.</summary>
    public const double Step = 0.1;

    /// <summary>A placement that keeps the camera in one place for the whole video.</summary>
    public static CameraPlacement Fixed(Place place) => new([new Move(0, place)]);

    /// <summary>
    /// The camera's frame at <paramref name="time"/>, eased from where it was
    /// toward its latest seat over <see cref="Glide"/> seconds.
    /// </summary>
    public RectD Frame(double time, ProjectStyle style, SizeD size)
    {
        static RectD FrameOf(ProjectStyle s, SizeD z, Place p) => CameraBubbleGeometry.Frame(s, z, p);

        // Each move glides from wherever the previous glide had got to when
        // the move began, not from where that glide was going.
        RectD at = Moves.Count > 0 ? FrameOf(style, size, Moves[0].Place) : FrameOf(style, size, new Place(style));
        RectD to = at;
        double from = double.NegativeInfinity;
        foreach (Move move in Moves.Skip(1))
        {
            if (move.Time > time) break;
            at = Mix(at, to, (move.Time - from) / Glide);
            to = FrameOf(style, size, move.Place);
            from = move.Time;
        }
        return Mix(at, to, (time - from) / Glide);
    }

    static RectD Mix(RectD a, RectD b, double t) => t >= 1 ? b : RectD.Lerp(a, b, CubicBezier.EaseInOut.Evaluate(t));

    /// <summary>
    /// Where the camera would end up, in the order we would rather it
    /// changed seats: the other corners, the nearer ones before those that
    /// cross the whole canvas, and within that side by side before above or
    /// below. A straight flit to opposite corners sweeps the frame across
    /// the middle of everything and explains nothing.
    /// </summary>
    public static List<Place> Alternatives(Place home) =>
        [.. new Place[]
        {
            new(Horizontal.Leading, Vertical.Top),
            new(Horizontal.Trailing, Vertical.Top),
            new(Horizontal.Leading, Vertical.Bottom),
            new(Horizontal.Trailing, Vertical.Bottom)
        }
        .Where(corner => corner != home)
        .Select((corner, index) => (corner,
            distance: Math.Abs(Rank(corner.Horizontal) - Rank(home.Horizontal))
                + Math.Abs(Rank(corner.Vertical) - Rank(home.Vertical)),
            diagonal: corner.Vertical == home.Vertical ? 0 : 1,
            index))
        .OrderBy(c => c.distance)
        .ThenBy(c => c.diagonal)
        .ThenBy(c => c.index)
        .Select(c => c.corner)];

    /// <summary>
    /// Plans where the camera goes and when, as a pure function so the plan,
    /// which seats the cursor can cover at which instants, comes down to
    /// arithmetic. <c>avoid(t)</c> is the footprints at time <c>t</c>.
    /// </summary>
    /// <remarks>
    /// The camera stays home while it can. When a point is about to sit
    /// under its frame, it moves to the first seat, home first, that stays
    /// clear for the look-ahead. Once its seat has been held for the
    /// minimum stay and home stays clear long enough, it returns home.
    /// </remarks>
    public static CameraPlacement Plan(
        ProjectStyle style, SizeD size, double duration,
        Func<double, IReadOnlyList<PointD>> avoid)
    {
        Place home = new(style);
        List<Place> targets = [home, .. Alternatives(home)];

        // Each seat's frame, grown by a margin so a point just outside it
        // still counts as covered.
        double margin = 0.06 * Math.Min(size.Width, size.Height);
        RectD[] areas = [.. targets.Select(p =>
            CameraBubbleGeometry.Frame(style, size, p).Inset(-margin, -margin))];

        // One sample every Step seconds, including the last instant.
        int count = Math.Max((int)Math.Ceiling(duration / Step) + 1, 1);
        bool[][] covered = new bool[count][];
        for (int i = 0; i < count; i++)
        {
            IReadOnlyList<PointD> points = avoid(i * Step);
            covered[i] = [.. areas.Select(area => points.Any(area.Contains))];
        }

        // How many samples ahead a seat is checked for points.
        int ahead = (int)Math.Round(LookAhead / Step);

        // How long a seat is held before the camera may change it again, and
        // how long home must stay clear before the camera returns to it.
        int enter = (int)Math.Round(MinimumStay / Step);
        int hold = (int)Math.Round(ReturnAfter / Step);

        int current = 0;
        int since = int.MinValue / 2;
        List<Move> moves = [new(0, home)];
        for (int index = 0; index < count; index++)
        {
            if (AreaHolds(current, index, index + ahead))
            {
                // The seat is about to cover a point: if it already does, or
                // it has been held long enough, move to the first seat that
                // stays clear for the look-ahead. With none clear, stay.
                if (covered[index][current] || index - since >= enter)
                {
                    int seat = Enumerable.Range(0, targets.Count)
                        .Where(candidate => !AreaHolds(candidate, index, index + ahead))
                        .DefaultIfEmpty(-1)
                        .First();
                    if (seat >= 0 && seat != current)
                    {
                        current = seat;
                        since = index;
                        if (index == 0) moves[0] = new(0, targets[seat]);
                        else moves.Add(new(index * Step, targets[seat]));
                    }
                }
            }
            else if (current != 0 && index - since >= hold
                && !AreaHolds(0, index, index + hold))
            {
                // The seat has been held long enough and home stays clear
                // for the stay that follows, so home is where to be.
                current = 0;
                since = index;
                moves.Add(new(index * Step, home));
            }
        }

        return new(moves);

        bool AreaHolds(int place, int from, int through)
        {
            int last = Math.Min(through, count - 1);
            for (int sample = from; sample <= last; sample++)
                if (covered[sample][place]) return true;
            return false;
        }
    }

    static int Rank(Horizontal h) => h switch
    {
        Horizontal.Center => 1,
        Horizontal.Leading => 0,
        _ => 2
    };

    static int Rank(Vertical v) => v switch
    {
        Vertical.Middle => 1,
        Vertical.Top => 0,
        _ => 2
    };

    /// <summary>
    /// Where the camera rests: a horizontal and a vertical alignment on the
    /// canvas.
    /// </summary>
    public readonly record struct Place(Horizontal Horizontal, Vertical Vertical)
    {
        public Place(ProjectStyle style) : this(style.CameraHorizontal, style.CameraVertical) { }
    }

    /// <summary>
    /// A move the camera has planned: its time in the video, and where it
    /// ends up.
    /// </summary>
    public readonly record struct Move(double Time, Place Place);
}
