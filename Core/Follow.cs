/*
 * Follows a rectangle through video frames and produces a timed path with flags for frames where
 * it was lost. GrayImage supplies bilinear sampling, 2×2 halving and zero-normalized correlation
 * on byte grayscale images, and ImagePyramid stacks successive halvings. BlurFollowing.Follow
 * splits the followed range into segments at seed pictures, starts a fresh IFollower on each
 * segment's first frame, and joins the per-frame rectangles into one chain for Result.
 * FollowWindow follows from a recorded window log instead. AreaFollower and FaceFollower are the
 * followers; each needs one Start call before any Next call.
 */
namespace TorveTra.Core;

public static class GrayImage
{
    // Grayscale images are byte[] (0..255) with row stride = width pixels.

    /// <summary>Bilinear sample with clamp-to-edge borders.</summary>
    public static float Sample(byte[] image, int width, int height, double x, double y)
    {
        // Clamping before truncation keeps x0 and y0 inside the image, so the int cast acts as
        // floor. For example, x = -3 becomes 0.
        if (x < 0) x = 0;
        else if (x > width - 1) x = width - 1;
        if (y < 0) y = 0;
        else if (y > height - 1) y = height - 1;
        int x0 = (int)x, y0 = (int)y;
        // On the last column or row the neighbour is the pixel itself, so x = width - 1 samples
        // only that pixel.
        int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
        float fx = (float)(x - x0), fy = (float)(y - y0);
        int b0 = y0 * width, b1 = y1 * width;
        // Worked example: neighbours 10 and 30 with fx = 0.25 give top = 10 + 20·0.25 = 15.
        float top = image[b0 + x0] + (image[b0 + x1] - image[b0 + x0]) * fx;
        float bottom = image[b1 + x0] + (image[b1 + x1] - image[b1 + x0]) * fx;
        return top + (bottom - top) * fy;
    }

    /// <summary>Half-resolution copy by 2×2 mean (round half up).</summary>
    public static (byte[] Pixels, int Width, int Height) Half(byte[] image, int width, int height)
    {
        // Floor halving drops the last column or row of odd sizes. A width of 5 gives w = 2 from
        // columns 0 to 3, and a width of 1 stays 1 because x1 clamps back to x0.
        int w = Math.Max(1, width / 2);
        int h = Math.Max(1, height / 2);
        byte[] result = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int row0 = Math.Min(2 * y, height - 1) * width, row1 = Math.Min(2 * y + 1, height - 1) * width;
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Min(2 * x, width - 1), x1 = Math.Min(2 * x + 1, width - 1);
                // Adding 2 before the shift rounds the 2×2 mean half up: a sum of 5 (mean 1.25)
                // gives 1, and a sum of 6 (mean 1.5) gives 2.
                result[y * w + x] = (byte)((image[row0 + x0] + image[row0 + x1] + image[row1 + x0] + image[row1 + x1] + 2) >> 2);
            }
        }
        return (result, w, h);
    }

    /// <summary>Zero-normalized cross-correlation over a (2·radius+1)² window. Constant patches give 0.</summary>
    public static double Correlation(byte[] a, int aw, int ah, double ax, double ay, byte[] b, int bw, int bh, double bx, double by, int radius)
    {
        // Single-pass sums over (2·radius+1)² samples, for example 25 at radius 2. Sample clamps
        // positions, so windows reaching past an edge repeat border pixels.
        double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0;
        int count = 0;
        for (int j = -radius; j <= radius; j++)
        {
            for (int i = -radius; i <= radius; i++)
            {
                double va = Sample(a, aw, ah, ax + i, ay + j);
                double vb = Sample(b, bw, bh, bx + i, by + j);
                sumA += va; sumB += vb; sumAA += va * va; sumBB += vb * vb; sumAB += va * vb;
                count++;
            }
        }
        // Numerator and denominators are covariance and variances each scaled by count, and the
        // scale cancels in the ratio, which falls in [-1, 1]. The 1e-6 floor returns 0 for flat
        // patches instead of dividing by zero.
        double numerator = sumAB - sumA * sumB / count;
        double denominatorA = sumAA - sumA * sumA / count;
        double denominatorB = sumBB - sumB * sumB / count;
        return denominatorA < 1e-6 || denominatorB < 1e-6 ? 0 : numerator / Math.Sqrt(denominatorA * denominatorB);
    }
}

/// <summary>Gray image pyramid. Levels[0] is the full image; each next level is half resolution.</summary>
public sealed class ImagePyramid
{
    public IReadOnlyList<(byte[] Pixels, int Width, int Height)> Levels { get; }

    public ImagePyramid(byte[] image, int width, int height, int levels)
    {
        List<(byte[] Pixels, int Width, int Height)> result = [(image, width, height)];
        // Halving stops at the requested count or once a level is under 32 in either side. A
        // 100×60 image with levels = 4 yields only 100×60 and 50×30. Levels[0] holds the caller's
        // array itself.
        while (result.Count < levels && result[^1].Width >= 32 && result[^1].Height >= 32)
        {
            result.Add(GrayImage.Half(result[^1].Pixels, result[^1].Width, result[^1].Height));
        }
        Levels = result;
    }

    public ImagePyramid(AnalysisFrame frame, int levels) : this(frame.Gray, frame.Width, frame.Height, levels) { }
}

/// <summary>Result of following: the followed path, the spans where tracking was lost, and the window used (if any).</summary>
public sealed record FollowResult(List<BlurFrame> Path, List<BlurSpan> Lost, int? Window = null)
{
    /// <summary>A copy of the follow with this result's path and losses; window-matched targets also take the window.</summary>
    public BlurFollow Applied(BlurFollow follow)
    {
        BlurFollow result = follow.Copy();
        // The spreads build new lists, so later edits to this result's lists don't reach the
        // returned follow.
        result.Path = [.. Path];
        result.Lost = [.. Lost];
        // The result's window wins and the follow's own window is the fallback; other targets keep
        // their window untouched.
        if (follow.Target == BlurFollow.Matching) result.Window = Window ?? follow.Window;
        return result;
    }
}

/// <summary>Following failed for a known reason (so the caller can show the right message instead of a generic one).</summary>
public sealed class FollowException(FollowProblem problem) : Exception($"follow failed: {problem}")
{
    public FollowProblem Problem { get; } = problem;
}

/// <summary>
/// Following a blur region through the video: seeds, per-frame follower runs, and following by the window track.
/// </summary>
public static partial class BlurFollowing
{
    /// <summary>
    /// Nominal frames per second: each followed frame adds 1/Rate seconds of progress, and half a
    /// frame interval is the cut-off tolerance in Follow.
    /// </summary>
    public const double Rate = 15;

    /// <summary>The range the blur track should cover: the blur range and the anchor time, padded by one second and kept inside the video.</summary>
    public static (double Start, double End) Stretch(BlurRegion region, double duration)
    {
        // Example: region 10–20 with anchor at 25 in a 24 s video gives (9, 24).
        double level = region.Follow?.Anchor.Time ?? region.Start;
        return (Math.Max(0, Math.Min(region.Start, level) - 1), Math.Min(duration, Math.Max(region.End, level) + 1));
    }

    /// <summary>Seeds for one pass, clamped to the followed range and ordered by time — the anchor picture, plus the other keyframes when the follow is seen.</summary>
    public static List<BlurFrame> Seeds(BlurFollow follow, double from, double to)
    {
        // The anchor is always included, so the list is never empty. Keyframes within 0.05 s of
        // the anchor are dropped so they don't duplicate it.
        List<BlurFrame> usable = [follow.Anchor];
        if (follow.IsSeen) usable.AddRange(follow.Keyframes.Where(k => Math.Abs(k.Time - follow.Anchor.Time) > 0.05));
        // OrderBy is stable, so among seeds clamped to the same time the anchor stays first.
        return usable.Select(s => { BlurFrame c = s; c.Time = Math.Clamp(s.Time, from, to); return c; })
            .OrderBy(s => s.Time)
            .ToList();
    }

    /// <summary>
    /// Follows the range segment by segment: the first seed is held back to the range start, then each seed is
    /// followed up to the next seed (the last one to the range end). A seed where the follower cannot start keeps
    /// its rectangle for the whole segment; when that seed is the anchor, following fails with the given problem.
    /// Progress is reported over the frames followed.
    /// </summary>
    public static FollowResult Follow(Func<IFollower> makeFollower, BlurFollow follow, double from, double to,
        Func<double, double, IEnumerable<AnalysisFrame>> frames, FollowProblem nothing,
        Action<double>? progress = null, CancellationToken cancel = default)
    {
        List<BlurFrame> seeds = Seeds(follow, from, to);

        double anchor = Math.Clamp(follow.Anchor.Time, from, to);
        // The first segment runs from the first seed back to the range start and is marked
        // disabled so it is never cut short. Seeds at 2 and 5 in range 0–8 give segments 2→0, 2→5
        // and 5→8.
        List<(BlurFrame Seed, double Until, bool Disabled, bool Last)> segments = [(seeds[0], from, true, false)];
        for (int i = 0; i < seeds.Count; i++)
        {
            segments.Add((seeds[i], i + 1 < seeds.Count ? seeds[i + 1].Time : to, false, i + 1 == seeds.Count));
        }
        // Total followed seconds, 2 + 3 + 3 = 8 in that example. The 1e-6 floor avoids dividing by
        // zero when the range collapses.
        double total = Math.Max(segments.Sum(r => Math.Abs(r.Until - r.Seed.Time)), 1e-6);
        double done = 0;

        List<(BlurFrame Frame, bool Disabled)> chain = [];
        foreach (var (seed, until, disabled, last) in segments)
        {
            // The anchor time is clamped like the seeds, so it matches its seed. The held-back
            // first segment is also required when the anchor is the first seed.
            bool required = Math.Abs(seed.Time - anchor) < 1e-6;   // the anchor's own segment
            IFollower? follower = null;
            bool stopped = false;
            // Half a frame, 1/30 s at Rate 15.
            const double step = 0.5 / Rate;
            List<(BlurFrame Frame, bool Disabled)> run = [];
            foreach (AnalysisFrame analysis in frames(seed.Time, until))
            {
                cancel.ThrowIfCancellationRequested();
                // Middle segments stop at frames later than until - step, for example past about
                // 4.967 for until = 5. The held-back and last segments take every frame given.
                if (!disabled && !last && analysis.Time > until - step) break;   // the next segment's seed covers the shared end picture

                // Each segment's first frame starts a fresh follower on the seed rectangle and
                // records the seed itself at that frame's time, flagged lost if Start failed.
                if (follower == null && !stopped)
                {
                    follower = makeFollower();
                    if (!follower.Start(analysis, analysis.ToPixels(seed.Rect)))
                    {
                        // Only the anchor's segment is fatal; other failed seeds just hold their
                        // rectangle.
                        if (required) throw new FollowException(nothing);   // anchor found nothing: stop following
                        stopped = true;
                    }
                    BlurFrame kept = seed;
                    kept.Time = analysis.Time;
                    run.Add((kept, stopped));
                    continue;
                }

                // After a failed start, every frame repeats the seed rectangle and is flagged
                // lost.
                if (stopped)
                {
                    BlurFrame kept = seed;
                    kept.Time = analysis.Time;
                    run.Add((kept, true));
                    continue;
                }

                (RectD area, bool lost) = follower!.Next(analysis);
                run.Add((BlurFrame.Of(analysis.Time, analysis.ToFractions(area)), lost));
                // Only frames passed through Next count toward progress, and the ratio is capped
                // at 1.
                done += 1.0 / Rate;
                progress?.Invoke(Math.Min(done / total, 1));
            }
            // The anchor's segment delivered no frames at all.
            if (run.Count == 0 && required) throw new FollowException(FollowProblem.NoPicture);
            chain.AddRange(run);
        }

        // The chain is in segment order, and the times of the seeds after the first are passed as
        // boundaries.
        return Result(chain, seeds.Skip(1).Select(s => s.Time), to);
    }

    /// <summary>Follow the part of the layer's timeline by its window track.</summary>
    public static FollowResult FollowWindow(WindowLog log, BlurFollow follow, double from, double to)
    {
        if (log == null || log.IsEmpty) throw new FollowException(FollowProblem.NoWindowData);

        (int which, List<BlurFrame> path, List<BlurSpan> lost)? result;
        // A null result means no window in the log matched the follow.
        result = WindowFollower.Follow(log, follow, from, to);
        if (result is not var (window, path, losing)) throw new FollowException(FollowProblem.NoWindow);

        // The path is thinned with tolerance 5e-4, and overlapping lost spans are merged. The
        // window index is kept so Applied can store it on matching targets.
        List<BlurFrame> simplified = BlurFollow.Simplified(path, 5e-4);
        return new FollowResult(simplified, BlurFollow.Merged(losing), window);
    }
}

/// <summary>One detected face: pixel rectangle of the face box on the detected frame, and the detector's score.</summary>
public readonly record struct FaceBox(RectD Box, double Score);

/// <summary>The simple follower: the area itself, followed by tracking its features.</summary>
public sealed class AreaFollower : IFollower
{
    private FeatureTracker? _tracker;

    /// <summary>
    /// Always succeeds, so an area segment never falls back to holding its seed.
    /// </summary>
    public bool Start(AnalysisFrame frame, RectD area)
    {
        _tracker = new FeatureTracker(frame, area);
        return true;
    }

    public (RectD Area, bool Lost) Next(AnalysisFrame frame)
    {
        // Calling Next before Start throws rather than returning a rectangle.
        FeatureTracker tracker = _tracker ?? throw new InvalidOperationException("not started");
        return (tracker.Update(frame), tracker.IsLost);
    }
}

/// <summary>
/// Face following: find the face in the seed region, keep the seed area's placement relative to the face, re-acquire
/// on a nearby detection of plausible size, and bridge short misses by tracking the face's features. No face in the
/// seed: Start returns false.
/// </summary>
public sealed class FaceFollower : IFollower
{
    private readonly IFaceDetector detector;
    /// <summary>How long a missing face is bridged by feature tracking (seconds) before it counts as lost.</summary>
    public const double Bridge = 1.5;
    /// <summary>How far from the tracked face (face widths) a re-detection may be and still be the same face.</summary>
    private const double Reach = 1.5;

    private RectD _face;
    /// <summary>
    /// Seed area expressed in face widths and heights. Example: face 100×100 at (200, 100) with
    /// area 200×150 at (150, 80) gives (-0.5, -0.2, 2, 1.5).
    /// </summary>
    private (double X, double Y, double W, double H) _margin;
    private FeatureTracker? _features;
    private double? _missingSince;
    private bool _lost;

    public FaceFollower(IFaceDetector detector) => this.detector = detector;

    public bool Start(AnalysisFrame frame, RectD area)
    {
        FaceBox? seedFace = null;
        double share = 0;
        // Faces are searched in the seed area grown by half its size on each side and clipped to
        // the frame.
        foreach (FaceBox candidate in detector.Detect(frame, Grow(area, 0.5).Intersection(frame.Bounds)))
        {
            RectD overlap = candidate.Box.Intersection(area);
            if (overlap.IsEmpty) continue;
            // Share of the candidate's own box that lies inside the seed area. The strict
            // comparison keeps the earlier candidate on ties.
            double part = overlap.Width * overlap.Height / Math.Max(candidate.Box.Width * candidate.Box.Height, 1e-9);
            if (part > share + 1e-9)
            {
                share = part;
                seedFace = candidate;
            }
        }
        // At least 30% of the chosen face box must lie inside the seed area.
        if (seedFace is not { } found || share < 0.3) return false;

        RectD face = found.Box;
        _face = face;
        _margin = ((area.X - face.X) / face.Width, (area.Y - face.Y) / face.Height,
            area.Width / face.Width, area.Height / face.Height);
        _features = new FeatureTracker(frame, face);
        return true;
    }

    public (RectD Area, bool Lost) Next(AnalysisFrame frame)
    {
        // Distances and sizes are measured in units of the larger side of the last known face.
        double scale = Math.Max(_face.Width, _face.Height);
        // Once lost, the search widens from 1.5 to 3 face sizes to re-acquire.
        RectD zone = Grow(_face, _lost ? 3 : Reach).Intersection(frame.Bounds);
        ((RectD Box, double Score) Detection, double Distance)? best = null;
        if (!zone.IsEmpty)
        {
            foreach ((RectD box, double score) in detector.Detect(frame, zone))
            {
                double distance = Math.Sqrt(Math.Pow(box.MidX - _face.MidX, 2) + Math.Pow(box.MidY - _face.MidY, 2)) / scale;
                double size = Math.Max(box.Width, box.Height) / scale;
                // Candidates must be 0.6–1.6 times the last face size.
                if (size is < 0.6 or > 1.6 || distance > (_lost ? 3 : Reach)) continue;

                // Example: distance 0.4 with size 1.2 costs 0.4 + ln 1.2 ≈ 0.58. The tuple's
                // Distance field holds this cost.
                double cost = distance + Math.Abs(Math.Log(size));   // nearest first, then plausible size change
                if (best == null || cost < best.Value.Distance) best = ((box, score), cost);
            }
        }

        // A detection always re-acquires: it clears the missing time and the lost flag.
        if (best is var (detection, _))
        {
            _face = detection.Box;
            _missingSince = null;
            _lost = false;
            _features = new FeatureTracker(frame, _face);   // restart feature tracking on the detected face
        }
        else if (!_lost)
        {
            // The first miss records its time, and the features carry the face until detection
            // returns.
            _missingSince ??= frame.Time;
            RectD? moved = _features?.Update(frame);
            // Example: missing since 10.0 s, so a frame at 11.6 s marks the face lost. While lost,
            // only a detection revives it, and the area stays at the last face.
            if (_features == null || _features.IsLost || Math.Abs(frame.Time - _missingSince.Value) > Bridge)
            {
                _lost = true;
            }
            else if (moved is RectD keep)
            {
                _face = keep;
            }
        }
        return (Area(), _lost);
    }

    /// <summary>
    /// Rebuilds the area from the current face and the fixed margin, so the area scales and moves
    /// with the face.
    /// </summary>
    private RectD Area() => new(_face.X + _margin.X * _face.Width, _face.Y + _margin.Y * _face.Height,
        _margin.W * _face.Width, _margin.H * _face.Height);

    /// <summary>
    /// The growth is a fraction of the rectangle's own width and height, so one factor suits faces
    /// of any size.
    /// </summary>
    private static RectD Grow(RectD r, double by) => r.Inset(-r.Width * by, -r.Height * by);
}
