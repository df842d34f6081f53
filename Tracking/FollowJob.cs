/*
 * Runs one follow pass for a blur region over a time span taken from BlurFollowing.Stretch. A
 * window target is answered from the project's stored window positions. Any other target reads the
 * master video and runs BlurFollowing.Follow on the thread pool, with a face or area follower and
 * forward or backward frame readers.
 */
using TorveTra.Core;
using TorveTra.Media;
using TorveTra.Projects;
using TorveTra.Foundation;

namespace TorveTra.Tracking;

/// <summary>One pass over the project's footage for an area that follows
/// a face, an area or a window.</summary>
public static class FollowJob
{
    public static string Signature(BlurRegion region, double duration)
    {
        // Bounds are written invariantly to at most two decimals, so 1.234 becomes 1.23 and 2
        // becomes 2. Equal inputs give equal strings.
        var (from, to) = BlurFollowing.Stretch(region, duration);
        return FormattableString.Invariant($"{region.Id}|{region.Follow?.Request}|{from:0.##}|{to:0.##}");
    }

    /// <summary>Analyses the footage and fits keyframes — or, for a window,
    /// reads the window's positions.</summary>
    public static async Task<FollowResult> RunAsync(
        string package, string video, double duration, BlurRegion region,
        Action<double> progress, CancellationToken cancel)
    {
        // A region with no Follow is rejected before any work.
        BlurFollow follow = region.Follow
            ?? throw new ArgumentException("The area follows nothing.", nameof(region));
        var (from, to) = BlurFollowing.Stretch(region, duration);

        if (follow.Target == BlurTarget.Window)
        {
            return await Task.Run(
                () => BlurFollowing.FollowWindow(ProjectStore.LoadWindows(package), follow, from, to),
                cancel);
        }

        MasterInfo master = await MasterInfo.ReadAsync(video, cancel);

        bool face = follow.Target == BlurTarget.Face;

        // The detector is created on the worker thread and disposed only after Follow returns.
        // Every face follower made by the factory shares it.
        return await Task.Run(() =>
        {
            using FaceDetector? detector = face ? Detector() : null;

            return BlurFollowing.Follow(
                face ? () => new FaceFollower(detector!) : () => new AreaFollower(),
                follow, from, to,
                frames: (a, b) => b >= a
                    ? AnalysisFrames.Forward(master, a, b, face, cancel)
                    : AnalysisFrames.Backward(master, b, a, face, cancel),
                nothing: face ? FollowProblem.NoFace : FollowProblem.NoPicture,
                progress: progress,
                cancel: cancel);
        }, cancel);
    }

    /// <summary>
    /// A construction failure, other than out of memory (a face model that is missing or will not
    /// load), is logged and surfaced as FollowProblem.NoFaceDetection.
    /// </summary>
    private static FaceDetector Detector()
    {
        try
        {
            return new FaceDetector();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Write(e, "face detector");
            throw new FollowException(FollowProblem.NoFaceDetection);
        }
    }
}
