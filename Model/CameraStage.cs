using TorveTra.Utilities;

namespace TorveTra.Model;

/// <summary>
/// The picture-in-picture camera at one instant of the layout timeline: where
/// the screen frame sits, where the bubble sits, and how the two are presented.
/// </summary>
/// <remarks>
/// <see cref="Presence"/> is the amount the camera is shown, 0 → 1. One value
/// rather than an enum is what lets layouts glide between one another instead
/// of cutting.
/// </remarks>
public readonly record struct CameraStage : IEquatable<CameraStage>
{
    public CameraStage(RectD Screen, RectD Camera, double Radius, double Chrome, double Presence)
    {
        this.Screen = Screen;
        this.Camera = Camera;
        this.Radius = Radius;
        this.Chrome = Chrome;
        this.Presence = Presence;
    }

    /// <summary>Where the screen frame sits.</summary>
    public RectD Screen { get; init; }

    /// <summary>Where the bubble sits.</summary>
    public RectD Camera { get; init; }

    /// <summary>Corner radius of the camera outline.</summary>
    public double Radius { get; init; }

    /// <summary>
    /// How much of the camera's own chrome is shown, 0 → 1, independently of
    /// <see cref="Presence"/>.
    /// </summary>
    public double Chrome { get; init; }

    /// <summary>How much the camera is shown: 1 = the camera is present, 0 =
    /// the camera is absent.</summary>
    public double Presence { get; init; }

    public void Deconstruct(out RectD Screen, out RectD Camera, out double Radius, out double Chrome, out double Presence)
    {
        Screen = this.Screen;
        Camera = this.Camera;
        Radius = this.Radius;
        Chrome = this.Chrome;
        Presence = this.Presence;
    }

    /// <summary>Blends two stages, with <paramref name="t"/> eased first.</summary>
    public CameraStage Interpolated(CameraStage other, double t)
    {
        static double Mix(double a, double b, double t) => a + (b - a) * t;
        t = Easing.Smoother(t);
        // An absent camera has no place of its own, so the camera rectangle
        // comes from whichever side is present.
        var fromCenter = Presence > 0.001 ? Camera : other.Camera;
        var toCenter = other.Presence > 0.001 ? other.Camera : Camera;

        return new CameraStage(
            Screen: RectD.Lerp(Screen, other.Screen, t),
            Camera: RectD.Lerp(fromCenter, toCenter, t),
            Radius: Mix(Radius, other.Radius, t),
            Chrome: Mix(Chrome, other.Chrome, t),
            Presence: Mix(Presence, other.Presence, t)
        );
    }

    /// <summary>
    /// The camera stage for <paramref name="layout"/>; with no layout, the
    /// resting bubble on <paramref name="style"/>'s own terms.
    /// </summary>
    public static CameraStage Of(CameraLayout? layout, ProjectStyle style, SizeD size, RectD bubble)
    {
        var canvas = new RectD(0, 0, size.Width, size.Height);
        var shorter = Math.Min(size.Width, size.Height);
        var inset = shorter * 0.045;

        switch (layout)
        {
            case null:
                // Nothing timed: the bubble where its placement put it, in the
                // style's shape, present only when the style shows the camera.
                return new CameraStage(canvas, bubble,
                    CameraBubbleGeometry.Radius(style.CameraShape, bubble.Height), 1,
                    style.ShowCamera != false ? 1 : 0);

            case CameraLayout.CameraOnly:
                // The camera stretched edge to edge, without corners or chrome.
                return new CameraStage(canvas, canvas, 0, 0, 1);

            case CameraLayout.ScreenOnly:
                // The screen fills the canvas; the bubble keeps its place and
                // is not shown.
                return new CameraStage(canvas, bubble, bubble.Height / 2, 1, 0);
        }

        // Any other layout splits the canvas. Vertical, the camera takes a
        // region at the bottom and the screen the rest above it; horizontal,
        // the camera takes a region on the right and the screen the rest.
        var gap = shorter * 0.03;

        if (size.Height > size.Width * 1.2)
        {
            var height = size.Height * 0.36 - inset;
            var region = new RectD(inset, size.Height - inset - height, size.Width - inset * 2, height);
            return new CameraStage(new RectD(0, 0, size.Width, region.MinY), region,
                Radius: gap, Chrome: 1, Presence: 1);
        }

        var width = size.Width * 0.3 - inset;
        var sideRegion = new RectD(size.Width - inset - width, inset, width, size.Height - inset * 2);
        return new CameraStage(new RectD(0, 0, sideRegion.MinX, size.Height), sideRegion,
            Radius: gap, Chrome: 1, Presence: 1);
    }

    /// <summary>
    /// The same, sampled at <paramref name="time"/> against the camera moments.
    /// </summary>
    public static CameraStage At(double time, IReadOnlyList<CameraMoment> moments,
        ProjectStyle style, SizeD size, RectD bubble)
    {
        // Within this distance of a moment's edge, the stage blends between
        // the layouts on either side of it.
        const double Breath = 0.3;

        // The layout of the first moment that contains the time, if any.
        CameraLayout? active(double t) =>
            moments.FirstOrDefault(m => m.Contains(t))?.Layout;

        double? recentEdge = null;
        foreach (var moment in moments)
        {
            if (Math.Abs(moment.Start - time) < Breath) { recentEdge = moment.Start; break; }
            if (Math.Abs(moment.End - time) < Breath) { recentEdge = moment.End; break; }
        }

        if (recentEdge is not double edgeTime)
        {
            // No edge nearby; build normally.
            return Of(active(time), style, size, bubble);
        }

        var before = active(edgeTime - 0.001);
        var after = active(edgeTime + 0.001);
        if (before == after)
        {
            return Of(before, style, size, bubble);
        }

        // The moments that start or end at this edge, so the blend never takes
        // more than a third of the shortest one.
        var transition = moments.Where(m =>
            Math.Abs(m.Start - edgeTime) < 1e-6 ||
            Math.Abs(m.End - edgeTime) < 1e-6).ToList();

        var halfDuration = Math.Min(Breath,
            (transition.Count > 0 ? transition.Min(m => m.End - m.Start) : 1) / 3.0);

        // Interpolation t: 0 = the "before" layout, 1 = the "after" layout.
        var t = halfDuration > 0
            ? (time - (edgeTime - halfDuration)) / (2.0 * halfDuration)
            : 1.0;
        if (t <= 0) return Of(before, style, size, bubble);
        if (t >= 1) return Of(after, style, size, bubble);

        return Of(before, style, size, bubble)
            .Interpolated(Of(after, style, size, bubble), t);
    }
}
