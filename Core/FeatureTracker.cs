/*
 * Follows a rectangle through successive frames. The constructor stores the first frame, its
 * pyramid and a 16×16 grey sample of the box. Each Update builds the next frame's pyramid and
 * tracks corner points from the previous frame into it, checking each point forward and back. It
 * then moves and rescales the box by the median motion of the points that agree. When too few
 * agree, the tracker is marked lost and searches each later frame for the spot whose grey sample
 * correlates best with the first one. Only the previous frame and its pyramid carry over between
 * calls.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// Follows a box from frame to frame by tracking points that are sharp in both directions,
/// and finds the box again by its look when the track is lost.
/// </summary>
public sealed class FeatureTracker
{
    /// <summary>
    /// Track scales coordinates by 1/2^level, so at four levels the coarsest level works at an
    /// eighth of full resolution.
    /// </summary>
    public const int Levels = 4;
    /// <summary>
    /// Half-width of Track's patch: 15×15 = 225 samples, the count its texture test divides by.
    /// </summary>
    const int Radius = 7;          // 15 px window
    /// <summary>
    /// Cap on the points Features returns; it sorts strongest first, so the cap drops the weakest.
    /// </summary>
    const int MaxPoints = 100;

    /// <summary>Round-trip error, in pixels, that a point may have and still count.</summary>
    const double GoodReturn = 1.0;

    /// <summary>Cells per side of the grid a box's look is sampled on.</summary>
    const int LookGrid = 16;

    /// <summary>Correlation a searched box needs before it is taken as found again.</summary>
    public const double FoundAgain = 0.8;

    /// <summary>
    /// Flow picks points on _previousFrame but tracks them through _previous, so both must describe
    /// the same frame; Update replaces them together.
    /// </summary>
    ImagePyramid _previous;
    AnalysisFrame _previousFrame;

    /// <summary>
    /// Taken once from the first frame and never refreshed, so Search always matches the box's
    /// original appearance.
    /// </summary>
    readonly double[] _look;
    /// <summary>
    /// When set, Search always returns null, so a lost track stays lost for good.
    /// </summary>
    readonly bool _lookIsFlat;

    public RectD Box { get; private set; }         // where the box is now, which is what callers should draw
    public bool IsLost { get; private set; }       // the track broke and the search has not found the box again yet
    public bool IsPlain { get; private set; }      // the last frame had nothing to track, so the box stayed where it was

    public FeatureTracker(AnalysisFrame first, RectD box)
    {
        _previousFrame = first;
        _previous = new ImagePyramid(first, Levels);
        // A box that lies wholly outside the frame is kept as given rather than emptied.
        var clipped = box.Intersection(first.Bounds);
        Box = !clipped.IsEmpty ? clipped : box;
        _look = Look(first, Box);
        // A variance of 4 is a standard deviation of 2 grey levels across the 256 samples.
        _lookIsFlat = Variance(_look) < 4;        // a flat region, not a feature
    }

    public RectD Update(AnalysisFrame next)
    {
        var pyramid = new ImagePyramid(next, Levels);
        // Flow runs only while tracking; once lost, each frame goes straight to Search. IsPlain
        // keeps whatever value the last Flow call gave it.
        if (!IsLost)
        {
            var (box, plain) = Flow(pyramid);
            IsPlain = plain;
            // A plain frame returns the unchanged Box with a non-null box, so the box stays put
            // and IsLost is not set.
            if (box != null)
                Box = box.Value;
            else if (!plain)
                IsLost = true;
        }

        // This also runs on the same call in which the track broke, so a box can be lost and found
        // again within one Update; the search centres on the last known Box.
        if (IsLost && Search(next, Box) is { } found)
        {
            Box = found;
            IsLost = false;
        }

        // This must follow Flow and Search, because Flow reads the old pyramid and frame.
        _previous = pyramid;
        _previousFrame = next;
        return Box;
    }

    /// <summary>
    /// Follows the points and reads a box out of what survives.
    ///
    /// Each point is followed forward and back; a point that does not return to where it started
    /// is dropped, as is one whose patch matches worse than the median. The shift is the median of
    /// what is left, and with enough points the change of size is the median ratio of pair distances.
    /// </summary>
    (RectD? box, bool plain) Flow(ImagePyramid next)
    {
        // Points are picked on the previous frame, inside the box as it stood there.
        var found = Features(_previousFrame, Box);
        if (found.Count == 0)
            return (Box, true);                // nothing to agree on — a blank wall or a black frame

        var (previousGray, previousWidth, previousHeight) = _previous.Levels[0];
        var (nextGray, nextWidth, nextHeight) = next.Levels[0];

        var survivors = new List<(double X, double Y, double Dx, double Dy, double Error, double Appearance)>();
        foreach (var (x, y) in found)
        {
            // The forward track starts with no guessed shift.
            var forward = Track(_previous, next, x, y, 0, 0);
            if (forward == null)
                continue;
            var (forwardX, forwardY) = forward.Value;
            // The backward track is seeded with the reverse of the forward shift, so its coarse
            // levels start near the original point.
            var back = Track(next, _previous, forwardX, forwardY, x - forwardX, y - forwardY);
            if (back == null)
                continue;
            var (backX, backY) = back.Value;
            // Start (10,10) and return (10.6,10.8) give an error of 1.0, exactly the GoodReturn
            // limit.
            var error = Math.Sqrt((backX - x) * (backX - x) + (backY - y) * (backY - y));
            // Compares the full-resolution neighbourhoods of the start and end points.
            var alike = GrayImage.Correlation(
                previousGray, previousWidth, previousHeight, x, y,
                nextGray, nextWidth, nextHeight, forwardX, forwardY, 4);
            survivors.Add((x, y, forwardX - x, forwardY - y, error, alike));
        }

        // Every point failed to track, which Update treats as a lost track.
        if (survivors.Count == 0)
            return (null, false);

        var medianError = Median(survivors.Select(s => s.Error));
        var medianAlike = Median(survivors.Select(s => s.Appearance));
        // A point must return no worse than the median error, look no worse than the median
        // likeness and return within GoodReturn. The 1e-9 floor lets points with all-zero errors
        // pass.
        var sustained = survivors.Where(s => s.Error <= Math.Max(medianError, 1e-9) && s.Appearance >= medianAlike - 1e-9 && s.Error <= GoodReturn).ToList();
        // 100 points found need min(8,20) = 8 survivors, 20 need 4, and 10 need max(3,2) = 3. A
        // median error above 3 px rejects the frame however many survive.
        if (sustained.Count < Math.Max(3, Math.Min(8, found.Count / 5)) || medianError > 3.0)
            return (null, false);

        // Medians ignore the few outliers that got past the filter.
        var vx = Median(sustained.Select(s => s.Dx));
        var vy = Median(sustained.Select(s => s.Dy));

        double scale = 1.0;
        // Scale is estimated only from 8 or more points; with fewer the box keeps its size.
        if (sustained.Count >= 8)
        {
            var ratios = new List<double>();
            for (var i = 0; i < sustained.Count; i++)
            {
                for (var j = i + 1; j < sustained.Count; j++)
                {
                    var spread = Math.Sqrt(Math.Pow(sustained[i].X - sustained[j].X, 2) + Math.Pow(sustained[i].Y - sustained[j].Y, 2));
                    if (spread < 4)
                        continue;                            // two points nearly on top of each other tell you nothing about scale
                    var movedTogether = Math.Sqrt(Math.Pow(sustained[i].X + sustained[i].Dx - sustained[j].X - sustained[j].Dx, 2)
                        + Math.Pow(sustained[i].Y + sustained[i].Dy - sustained[j].Y - sustained[j].Dy, 2));
                    // A ratio of 1.1 means the pair spread 10% further apart, so the content grew
                    // by 10%.
                    ratios.Add(movedTogether / spread);
                }
            }
            if (ratios.Count > 0)
            {
                // The clamp limits one frame's change to between −20% and +25%.
                scale = Math.Clamp(Median(ratios), 0.8, 1.25);
                if (Math.Abs(scale - 1.0) < 0.01)
                    scale = 1.0;                             // too small a change to be anything but noise
            }
        }

        // The box is scaled about its shifted centre: 100×50 centred at (200,100) with shift
        // (3,−2) and scale 1.1 becomes 110×55 centred at (203,98), top-left (148,70.5).
        var box = Box;
        var centerX = box.MidX + vx;
        var centerY = box.MidY + vy;
        var width = box.Width * scale;
        var height = box.Height * scale;
        return (new RectD(centerX - width / 2, centerY - height / 2, width, height), false);
    }

    /// <summary>One candidate per grid cell in <paramref name="box"/>, strongest first, weak ones dropped.</summary>
    internal static List<(double X, double Y)> Features(AnalysisFrame frame, RectD box)
    {
        // Points at the edge of the frame have no neighbours for a gradient, so a margin is left.
        var kept = box.Intersection(new RectD(2, 2, frame.Width - 4, frame.Height - 4));
        // Nothing remains when the box lies entirely outside the inner margin.
        if (kept.IsEmpty)
            return [];

        // Spread across the whole box, not from its top-left.
        var step = Math.Max(2, Math.Min(kept.Width, kept.Height) / 14);
        var features = new List<(double X, double Y, double Eigen)>();
        for (var y = kept.MinY + step / 2; y < kept.MaxY; y += step)
            for (var x = kept.MinX + step / 2; x < kept.MaxX; x += step)
            {
                // A radius of 2 gives a 5×5 gradient window.
                var eigen = MinEigen(frame, (int)Math.Round(x), (int)Math.Round(y), 2);
                // An absolute floor of 300 drops low-contrast points before the relative floor
                // below.
                if (eigen > 300)
                    features.Add((Math.Round(x), Math.Round(y), eigen));
            }
        if (features.Count == 0)
            return [];

        // Points under 2% of the strongest are dropped, so one very sharp corner can empty an
        // otherwise weak box.
        var best = features.Max(s => s.Eigen);
        return features.Where(s => s.Eigen >= best * 0.02).OrderByDescending(s => s.Eigen).Take(MaxPoints)     // sharp in BOTH directions, and strongest first so the cap keeps the right ones
            .Select(s => (s.X, s.Y)).ToList();
    }

    /// <summary>The structure tensor's minimum eigenvalue over a window.</summary>
    static double MinEigen(AnalysisFrame frame, int cx, int cy, int radius)
    {
        double gx2 = 0, gy2 = 0, gxy = 0;
        var width = frame.Width;
        var height = frame.Height;
        var gray = frame.Gray;
        // The bounds keep x±1 and y±1 inside the image, so the window shrinks at the frame edge
        // instead of reading outside it.
        for (int y = Math.Max(1, cy - radius); y <= Math.Min(height - 2, cy + radius); y++)
            for (int x = Math.Max(1, cx - radius); x <= Math.Min(width - 2, cx + radius); x++)
            {
                var gx = (gray[y * width + x + 1] - gray[y * width + x - 1]) / 2.0;
                var gy = (gray[(y + 1) * width + x] - gray[(y - 1) * width + x]) / 2.0;
                gx2 += gx * gx; gy2 += gy * gy; gxy += gx * gy;
            }
        var trace = gx2 + gy2;                                  // λ1 + λ2
        var det = gx2 * gy2 - gxy * gxy;                        // λ1 × λ2
        return trace / 2 - Math.Sqrt(Math.Max(trace * trace / 4 - det, 0));   // the smaller root of λ² − trace·λ + det
    }

    /// <summary>
    /// Pyramidal Lucas–Kanade: tracks a point from the coarsest level down, starting from a guessed shift.
    /// Returns null when the patch has too little texture to track or the point ends up off the frame.
    /// </summary>
    internal static (double X, double Y)? Track(ImagePyramid from, ImagePyramid to, double x, double y, double guessX, double guessY)
    {
        // Only levels that both pyramids have are used.
        var levels = Math.Min(from.Levels.Count, to.Levels.Count);
        const int size = 2 * Radius + 1;
        var patch = new float[size * size];
        var gx = new float[size * size];
        var gy = new float[size * size];
        // Brings the guess down to the coarsest scale; `1 << levels - 1` is `1 << (levels - 1)`
        // because subtraction binds tighter. With 4 levels a guess of 16 starts as 2, and the
        // doublings below return it to 16.
        var dx = guessX / (1 << levels - 1);
        var dy = guessY / (1 << levels - 1);
        for (var level = levels - 1; level >= 0; level--)
        {
            var (fromGray, fromWidth, fromHeight) = from.Levels[level];
            var (toGray, toWidth, toHeight) = to.Levels[level];
            var factor = 1.0 / (1 << level);
            // The point's position at this level's resolution.
            var px = x * factor;
            var py = y * factor;
            double sumXX = 0, sumXY = 0, sumYY = 0;
            var index = 0;
            for (var wy = -Radius; wy <= Radius; wy++)
                for (var wx = -Radius; wx <= Radius; wx++, index++)
                {
                    patch[index] = GrayImage.Sample(fromGray, fromWidth, fromHeight, px + wx, py + wy);
                    gx[index] = (GrayImage.Sample(fromGray, fromWidth, fromHeight, px + wx + 1, py + wy) -
                                GrayImage.Sample(fromGray, fromWidth, fromHeight, px + wx - 1, py + wy)) / 2f;
                    gy[index] = (GrayImage.Sample(fromGray, fromWidth, fromHeight, px + wx, py + wy + 1) -
                                GrayImage.Sample(fromGray, fromWidth, fromHeight, px + wx, py + wy - 1)) / 2f;
                    sumXX += gx[index] * gx[index];
                    sumXY += gx[index] * gy[index];
                    sumYY += gy[index] * gy[index];
                }
            // The step solve below divides by det, so a near-singular gradient matrix, or a
            // smaller eigenvalue under 0.01 per pixel, means too little texture and the track
            // gives up.
            var det = sumXX * sumYY - sumXY * sumXY;
            var minEigen = (sumXX + sumYY) / 2 - Math.Sqrt(Math.Max((sumXX - sumYY) * (sumXX - sumYY) / 4 + sumXY * sumXY, 0));
            if (det < 0.001 || minEigen / (size * size) < 0.01)
                return null;

            // Newton's method on the brightness-constancy equation.
            for (var iteration = 0; iteration < 20; iteration++)
            {
                double sumX = 0, sumY = 0;
                index = 0;
                for (var wy = -Radius; wy <= Radius; wy++)
                    for (var wx = -Radius; wx <= Radius; wx++, index++)
                    {
                        // Template minus the target, sampled at the current shift estimate.
                        var difference = patch[index] - GrayImage.Sample(toGray, toWidth, toHeight, px + dx + wx, py + dy + wy);
                        sumX += difference * gx[index];
                        sumY += difference * gy[index];
                    }
                // Solves the 2×2 system G·step = b with G's inverse: the adjugate divided by det.
                var stepX = (sumYY * sumX - sumXY * sumY) / det;
                var stepY = (sumXX * sumY - sumXY * sumX) / det;
                dx += stepX;
                dy += stepY;
                // Stops once a step is under 0.01 px, since its square is then under 1e-4.
                if (stepX * stepX + stepY * stepY < 1e-4)
                    break;
            }
            // Coordinates double at each finer level, so the shift found here is carried down.
            if (level > 0)
            {
                dx *= 2;
                dy *= 2;
            }
        }

        // If out of range, give up
        var trackedX = x + dx;
        var trackedY = y + dy;
        var (_, width, height) = to.Levels[0];
        // Rejects a NaN shift and any point outside the full-resolution image.
        if (double.IsNaN(trackedX) || double.IsNaN(trackedY) || trackedX < 0 || trackedY < 0 || trackedX > width - 1 || trackedY > height - 1)
            return null;

        return (trackedX, trackedY);
    }

    static double Median(IEnumerable<double> values)
    {
        var xs = values.OrderBy(v => v).ToList();
        // An empty input gives 0. An even count averages the middle pair: [1,3,5,7] gives 4.
        if (xs.Count == 0) return 0;
        var mid = xs.Count / 2;
        return xs.Count % 2 != 1 ? (xs[mid - 1] + xs[mid]) / 2 : xs[mid];
    }

    /// <summary>
    /// A box's look: its grey levels sampled on a <see cref="LookGrid"/> × <see cref="LookGrid"/> grid,
    /// so boxes of any size compare cell for cell.
    /// </summary>
    internal static double[] Look(AnalysisFrame frame, RectD box)
    {
        // Samples cell centres row by row: for a box 32 wide, x runs X+1, X+3, …, X+31. Index
        // j·16+i therefore lines up the same cell in any two looks.
        var look = new double[LookGrid * LookGrid];
        var index = 0;
        for (int j = 0; j < LookGrid; j++)
            for (int i = 0; i < LookGrid; i++, index++)
                look[index] = GrayImage.Sample(frame.Gray, frame.Width, frame.Height,
                    box.X + (i + 0.5) * box.Width / LookGrid, box.Y + (j + 0.5) * box.Height / LookGrid);
        return look;
    }

    static double Variance(double[] values)
    {
        double mean = values.Average();
        return values.Sum(v => (v - mean) * (v - mean)) / values.Length;
    }

    /// <summary>
    /// How close two looks are, as their correlation; zero when either is flat.
    /// </summary>
    internal static double Alike(double[] a, double[] b)
    {
        // Pearson correlation, from −1 to 1. It walks a.Length, so b must be at least as long;
        // every look here has 256 entries.
        var meanA = a.Average();
        var meanB = b.Average();
        double cross = 0, sumA = 0, sumB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            var da = a[i] - meanA;
            var db = b[i] - meanB;
            cross += da * db;
            sumA += da * da;
            sumB += db * db;
        }
        return sumA < 1e-6 || sumB < 1e-6 ? 0 : cross / Math.Sqrt(sumA * sumB);
    }

    /// <summary>
    /// Finds where the box's content came back to, by comparing its look on the first frame
    /// against boxes on a coarse grid around <paramref name="near"/>, then refining to the pixel.
    /// Returns null for a flat look or when nothing matches at least <see cref="FoundAgain"/>.
    /// </summary>
    RectD? Search(AnalysisFrame frame, RectD near)
    {
        if (_lookIsFlat)
            return null;

        // A 60×30 box gives reach 136 and step 5, so 55 offsets per axis and about 3,000 candidate
        // boxes.
        var reach = Math.Max(near.Width, near.Height) * 2 + 16;
        var step = Math.Max(1, Math.Min(near.Width, near.Height) / 6);
        var bestScore = double.MinValue;
        var best = near;
        for (var dy = -reach; dy <= reach; dy += step)
            for (var dx = -reach; dx <= reach; dx += step)
            {
                var candidate = near.Offset(dx, dy);
                // A box more than half off the frame is not searched.
                if (candidate.MinX < -candidate.Width / 2 || candidate.MinY < -candidate.Height / 2
                    || candidate.MaxX > frame.Width + candidate.Width / 2 || candidate.MaxY > frame.Height + candidate.Height / 2)
                    continue;

                var score = Alike(_look, Look(frame, candidate));
                // A strict comparison keeps the first of equal scores in scan order, top row
                // first.
                if (score > bestScore)
                    (bestScore, best) = (score, candidate);
            }

        // Then narrow in to the pixel — stop when a finer step no longer improves it.
        for (var fine = step / 2; fine >= 0.5; fine /= 2)
        {
            // Fine steps halve from step/2: with step 5 they are 2.5, 1.25 and 0.625, and the loop
            // ends below 0.5. At each size, moves repeat while any of the four improves the score.
            var improved = true;
            while (improved)
            {
                improved = false;
                foreach (var (ox, oy) in new (double, double)[] { (fine, 0), (-fine, 0), (0, fine), (0, -fine) })
                {
                    var candidate = best.Offset(ox, oy);
                    var score = Alike(_look, Look(frame, candidate));
                    // A gain above 1e-9 is required so rounding noise cannot keep the climb going.
                    if (score > bestScore + 1e-9)
                    {
                        (bestScore, best) = (score, candidate);
                        improved = true;
                    }
                }
            }
        }

        // The hill climb always returns some box; only the threshold decides whether it counts as
        // found.
        return bestScore >= FoundAgain ? best : null;
    }
}
