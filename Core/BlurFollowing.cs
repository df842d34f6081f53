namespace TorveTra.Core;

public static partial class BlurFollowing
{
    /// <summary>
    /// The followed chain as a result: the path thinned segment by segment, so each seed's own
    /// picture stays where a segment begins, and the spans where the follower had lost the area.
    /// </summary>
    private static FollowResult Result(List<(BlurFrame Frame, bool Disabled)> chain, IEnumerable<double> boundaries, double to)
    {
        var path = new List<BlurFrame>();
        var edges = boundaries.Append(double.PositiveInfinity).ToList();
        int from = 0;
        foreach (double edge in edges)
        {
            int until = from;
            while (until < chain.Count && chain[until].Frame.Time < edge - 1e-6) until++;
            if (until > from) path.AddRange(BlurFollow.Simplified([.. chain.Skip(from).Take(until - from).Select(c => c.Frame)]));
            from = until;
        }
        return new FollowResult(path, BlurFollow.Spans(chain.Select(c => (c.Frame.Time, c.Disabled)), to));
    }
}
