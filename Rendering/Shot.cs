using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// Everything needed to draw one frame of a project: where the camera is, how the canvas is
/// mapped onto the screen, and which simulated zoom level is on screen right now.
/// </summary>
internal readonly partial struct Shot
{
    /// <summary>The camera at this moment on the timeline.</summary>
    public CameraState Camera { get; }

    /// <summary>The simulated zoom level (1 is the whole canvas).</summary>
    public double Scale { get; }

    /// <summary>Canvas to screen, in screen pixels.</summary>
    public Affine View { get; }

    /// <summary>Where the blurred copy of the picture sits, at a milder zoom than the picture itself.</summary>
    public Affine BackgroundView { get; }

    /// <summary>
    /// The picture at the background's zoom level, centred where the camera would centre it at that level.
    /// </summary>
    public Affine PictureView { get; }

    // Quantities captured once in the constructor.
    private readonly PointD _pivot;
    private readonly double _distance;

    public Shot(double time, RenderPlan plan, CanvasLayout layout, SKSize size)
    {
        Camera = plan.Camera.StateAt(time);
        Scale = Camera.Scale;
        var center = layout.CameraCenter(Camera.Focus, Camera.Scale);
        double width = size.Width, height = size.Height;

        // The mapping that fills the whole image at this level.
        Affine Zoom(double zoom, PointD around) =>
            Affine.Translation(-around.X, -around.Y)
                .Then(Affine.Scale(zoom, zoom))
                .Then(Affine.Translation(width / 2, height / 2));

        // A rolled camera pivots around the point it is watching, so that it stays put on screen
        // while the image swings around it.
        var view = Zoom(Scale, center);
        if (Camera.Roll != 0)
        {
            var a = view.Apply(layout.Point(Camera.Focus));
            view = view
                .Then(Affine.Translation(-a.X, -a.Y))
                .Then(Affine.Rotation(Camera.Roll * Math.PI / 180))
                .Then(Affine.Translation(a.X, a.Y));
        }
        View = view;

        // The blurred copy follows the camera at a milder zoom.
        var blur = 1 + (Scale - 1) * 0.35;
        BackgroundView = Zoom(blur, center);
        PictureView = Zoom(blur, layout.CameraCenter(Camera.Focus, blur));
        _pivot = layout.Point(Camera.Focus);
        _distance = 1.6 * Math.Max(width, height);
    }

    /// <summary>Whether the camera is turned in depth rather than only panned.</summary>
    public bool IsTilted =>
        Camera.Yaw != 0 || Camera.Pitch != 0;

    /// <summary>
    /// The matrix that draws a rectangle of the screen (y up) onto its pixels.
    /// </summary>
    public SKMatrix Matrix(RectD screenUp, SKSize size)
    {
        if (!IsTilted) return Drawing.Down(View, size.Height);

        // Tilted: the rectangle has become a quadrilateral, so it is drawn with its corners
        // projected to wherever the screen now is.
        double height = size.Height;
        var shot = this;
        SKPoint Corner(double x, double y) => Drawing.Down(shot.Project(new PointD(x, y)), height);
        return Drawing.Quad(Drawing.Down(screenUp, height),
            Corner(screenUp.MinX, screenUp.MaxY), Corner(screenUp.MaxX, screenUp.MaxY),
            Corner(screenUp.MaxX, screenUp.MinY), Corner(screenUp.MinX, screenUp.MinY));
    }

}
