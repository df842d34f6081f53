/*
 * Provides side-panel controls: a modal text prompt, a framing keyframe section with a picker that
 * drags a focus box over a decoded still, helpers that describe followed blur regions, and a
 * canvas that draws, moves or resizes a blur region. The section and the picker subscribe to the
 * model's Changed event and unsubscribe when they leave the visual tree. Their edits go back
 * through model calls such as UpdateFrameKey and AddFrameKey, and the resulting Changed refreshes
 * them. The picker and the canvas work in fractions of the frame (0 to 1) and map those to view
 * coordinates. The canvas writes shapes through Apply and reports edits through its Changed and
 * Released events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using SkiaSharp;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Resources;

namespace TorveTra.Editor;

    /// <summary>
    /// Modal window that asks for one line of text; the constructor is private, so AskAsync is the
    /// only way to show it.
    /// </summary>
    public sealed class Prompt : Window
    {
        /// <summary>
        /// Only Save sets this, so Cancel, Escape (IsCancel) or closing the window leaves it null,
        /// and callers can tell a cancel from an empty answer.
        /// </summary>
        private string? _result;

        private Prompt(string title, string message, string placeholder)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var box = new TextBox { PlaceholderText = placeholder, MinWidth = 320 };
            var save = new Button { Content = Strings.Common_Save, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            save.Classes.Add("accent");
            // A null Text becomes "", so a Save always yields a non-null string.
            save.Click += (_, _) => { _result = box.Text ?? ""; Close(); };
            var cancel = new Button { Content = Strings.Dialog_Cancel, IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Click += (_, _) => Close();
            Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, Foreground = Palette.SecondaryText },
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } },
            } };
            // Focus moves to the box once the window is open, so the user can type straight away.
            Opened += (_, _) => box.Focus();
        }

        /// <summary>
        /// Waits until the dialog closes, then returns the typed text, or null if Save was not
        /// clicked.
        /// </summary>
        public static async System.Threading.Tasks.Task<string?> AskAsync(Window? owner, string title, string message, string placeholder)
        {
            var prompt = new Prompt(title, message, placeholder);
            await prompt.ShowDialog(owner);
            return prompt._result;
        }
    }

public sealed class FrameKeySection : Panel
{
    private readonly EditorModel _model;
    private readonly Form _form = new();
    /// <summary>
    /// Starts empty; the joined signature always contains "|", so the first Update always rebuilds.
    /// </summary>
    private string _signature = "";

    public FrameKeySection(EditorModel model)
    {
        _model = model;
        model.Changed += Update;
        DetachedFromVisualTree += (_, _) => model.Changed -= Update;
        Update();
    }

    private void Update()
    {
        // Only these three values decide which controls exist. Other changes, such as dragging the
        // focus, keep the same controls (and the picker) and only refresh their text.
        var signature = string.Join("|", _model.IsFramed, _model.SelectedFrameKeyId,
            _model.FrameKeys.Count == 0);
        if (signature != _signature) { _signature = signature; Rebuild(); }
        // Runs after a possible rebuild, so callbacks registered during Rebuild fill in their text
        // at once.
        _form.Refresh();
    }

    private void Rebuild()
    {
        // Children and form are reset together because each rebuild registers fresh OnRefresh
        // callbacks for its new controls.
        Children.Clear();
        _form.Clear();
        // When the project is not framed, the whole section is hidden and left empty.
        IsVisible = _model.IsFramed;
        if (!_model.IsFramed) return;
        var rows = new List<Control>();
        var key = _model.SelectedFrameKey;
        if (key is not null)
        {
            rows.Add(new FrameKeyPicker(_model, key.Id));
            var time = new TextBlock { Foreground = Palette.SecondaryText,
                VerticalAlignment = VerticalAlignment.Center,
                FontFeatures = FontFeatureCollection.Parse("tnum") };
            // Reads SelectedFrameKey on every refresh instead of the captured key, so the time
            // follows edits without a rebuild and goes blank if the selection is gone.
            _form.OnRefresh(() => time.Text = _model.SelectedFrameKey is { } k
                ? Foundation.Localization.TimeText(k.Time) : "");
            rows.Add(Form.Row(Form.Button(Strings.Frame_RemoveKeyframe,
                () => _model.RemoveFrameKey(key.Id), "\uF34D"), time));
        }
        rows.Add(Form.Button(Strings.Frame_AddKeyframe, () => _model.AddFrameKey(), "\uF10A"));
        // The return to automatic framing is offered only while keyframes exist.
        if (_model.FrameKeys.Count > 0)
            rows.Add(Form.Button(Strings.Frame_BackToAutomatic, _model.ClearFrameKeys, "\uF19A"));
        Children.Add(Form.Section(Strings.Frame_Keyframe, rows));
    }
}

public sealed class FrameKeyPicker : Control
{
    private readonly EditorModel _model;
    private readonly Guid _key;
    private Bitmap? _image;
    private Size? _hold;   // grab offset in fractions; (0,0) when centering

    public FrameKeyPicker(EditorModel model, Guid key)
    {
        _model = model;
        _key = key;
        Height = 160;
        Cursor = new Cursor(StandardCursorType.Hand);
        model.Changed += Refresh;
        DetachedFromVisualTree += (_, _) => model.Changed -= Refresh;
        Refresh();
    }

    /// <summary>
    /// Looked up by id on each use, so once the keyframe is removed this is null; the box is then
    /// not drawn and moves do nothing.
    /// </summary>
    private FrameKeyframe? Key => _model.FrameKeys.FirstOrDefault(k => k.Id == _key);

    // Moment of the last still requested for the keyframe; none yet is infinitely far from any.
    private double _moment = double.NegativeInfinity;

    private void Refresh()
    {
        // Time changes of 0.05 s or less keep the current still instead of decoding again. _moment
        // records the time that was requested, not the time that finished loading.
        if (Key is { } keyframe && Math.Abs(keyframe.Time - _moment) > 0.05)
        { _moment = keyframe.Time; _ = LoadAsync(keyframe.Time); }
        InvalidateVisual();
    }

    private async System.Threading.Tasks.Task LoadAsync(double moment)
    {
        try
        {
            var master = await MasterInfo.ReadAsync(_model.File.VideoPath);
            // Width is capped at 640 and made even by clearing the low bit. Height keeps the
            // aspect ratio, is also even and is at least 2. For example, 1366×768 gives width 640
            // and 640·768/1366 = 359.8, so 359 and then 358.
            int width = Math.Min(640, master.Width) & ~1;
            int height = Math.Max(2, (int)(width * (double)master.Height / master.Width) & ~1);
            var pixels = await System.Threading.Tasks.Task.Run(
                () => VideoDecoder.Grab(master, moment, width, height));
            // When no pixels come back, the previous still or the placeholder fill stays.
            if (pixels is null) return;
            // The pixels are copied into a Skia image that lives only until it has been turned
            // into an Avalonia bitmap.
            using var image = SKImage.FromPixelCopy(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), pixels);
            _image = Bitmaps.From(image);
            InvalidateVisual();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Log.Write(exception, "frame keyframe picture"); }
    }

    /// <summary>Fit the project's output inside the picker.</summary>
    internal Rect ImageRect
    {
        // Letterboxes the output size inside the control. For 1920×1080 in 300×160, the scale is
        // min(0.156, 0.148) = 0.148, which gives 284.4×160 at x = 7.8. Max(…,1) avoids dividing by
        // a zero size.
        get
        {
            var size = _model.Project.PixelSize;
            double scale = Math.Min(Bounds.Width / Math.Max(size.Width, 1),
                                    Bounds.Height / Math.Max(size.Height, 1));
            double w = size.Width * scale, h = size.Height * scale;
            return new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
        }
    }

    internal Rect? Area
    {
        get
        {
            // view.Area gives the focus box as fractions of the frame, which are scaled onto
            // ImageRect. The result is null when the keyframe or the frame view is missing.
            if (Key is not { } keyframe ||
                _model.FrameView is not { } view) return null;
            var rect = view.Area(keyframe.Focus);
            var image = ImageRect;
            return new Rect(image.X + rect.X * image.Width, image.Y + rect.Y * image.Height,
                rect.Width * image.Width, rect.Height * image.Height);
        }
    }

    public override void Render(DrawingContext context)
    {
        var rect = ImageRect;
        // The clip rounds the corners of the still and of the dimming alike.
        using var _ = context.PushClip(new RoundedRect(rect, 6));
        if (_image is not null) context.DrawImage(_image, rect);
        else context.FillRectangle(Palette.Track, rect);
        if (Area is { } area)
        {
            // Everything except the focus box is covered with black at alpha 115 of 255, about
            // 45%.
            var dim = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(rect), new RectangleGeometry(area));
            context.DrawGeometry(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), null, dim);
            context.DrawRectangle(null, new Pen(Brushes.White, 2), new RoundedRect(area, 3));
        }
    }

    /// <summary>
    /// Inverse of ImageRect: turns a control point into frame fractions. Points off the image give
    /// values outside 0 to 1, which Move leaves to view.Clamp.
    /// </summary>
    private Point Fraction(Point p)
    {
        var r = ImageRect;
        return new Point((p.X - r.X) / Math.Max(r.Width, 1), (p.Y - r.Y) / Math.Max(r.Height, 1));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var at = Fraction(p);
        // A press inside the box keeps the offset from the box centre, so the box does not jump. A
        // press outside uses a zero offset, so the box's focus lands on the pointer.
        _hold = Area is { } a && a.Contains(p) ? (Size?)new Size(at.X - Fraction(a.Center).X, at.Y - Fraction(a.Center).Y)
                                               : new Size(0, 0);
        // The undo boundary is marked before the drag's first update, so the drag's changes start
        // a new undo step.
        _model.MarkUndoBoundary();
        // Capturing the pointer keeps moves and the release arriving even when the pointer leaves
        // the control.
        e.Pointer.Capture(this);
        Move(at);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    { base.OnPointerMoved(e); if (_hold is { }) Move(Fraction(e.GetPosition(this))); }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    { base.OnPointerReleased(e); _hold = null; e.Pointer.Capture(null); }

    /// <summary>
    /// Sets the keyframe's focus to the pointer minus the grab offset, clamped by the frame view.
    /// It does nothing unless a press is active (or MoveTo has set a zero offset).
    /// </summary>
    internal void Move(Point point)
    {
        if (Key is not { } keyframe || _hold is not { } grab ||
            _model.FrameView is not { } view) return;
        _model.UpdateFrameKey(keyframe with { Focus = view.Clamp(new FocusPoint(
            point.X - grab.Width, point.Y - grab.Height)) });
    }

    /// <summary>Click at a point, without dragging.</summary>
    internal void MoveTo(Point point) { _hold = new Size(0, 0); Move(point); _hold = null; }
}

public static class HiddenAreaText
{
    /// <summary>
    /// The leading null is the choice to follow nothing.
    /// </summary>
    public static readonly BlurTarget?[] Choices =
    [ null, BlurTarget.Window, BlurTarget.Face, BlurTarget.Area ];

    public static string Title(this BlurTarget? target) => target switch
    {
        BlurTarget.Window => Strings.Hide_FollowWindow,
        BlurTarget.Face => Strings.Hide_FollowFace,
        BlurTarget.Area => Strings.Hide_FollowArea,
        _ => Strings.Hide_FollowNone,
    };

    /// <summary>
    /// Area and any other value share the last glyph.
    /// </summary>
    public static string Glyph(this BlurTarget target) => target switch
    {
        BlurTarget.Window => "\uEE5E",
        BlurTarget.Face => "\uF5BE",
        _ => "\uF782",
    };

    /// <summary>
    /// Null when the region follows nothing; otherwise the follow data reports the first lost time
    /// within the region's span.
    /// </summary>
    public static double? FirstLost(this BlurRegion region)
        => region.Follow?.FirstLost(region.Start, region.End);

    /// <summary>The mark a followed area shows instead of the ordinary resizing
    /// handles: what it follows, whether a track is running, and whether the
    /// target is gone for part of the region.</summary>
    public static Control? Status(EditorModel model, BlurRegion region)
    {
        // Unfollowed regions show no mark.
        if (region.Follow is not { } follow) return null;
        var mark = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var target = Icons.Make(follow.Target.Glyph(), 13,
            Palette.SecondaryText);
        ToolTip.SetTip(target, HiddenAreaText.Title(follow.Target));
        mark.Children.Add(target);
        // A problem reported by the model wins over the lost-target text, which appears only when
        // there is a first lost time.
        var trouble = model.FollowProblemOf(region.Id)
            ?? (region.FirstLost() is { } lost
                ? string.Format(Strings.Hide_LostTarget, Foundation.Localization.TimeText(lost))
                : null);
        // While tracking runs, the progress bar replaces any warning; the warning icon appears
        // only when no tracking is in progress.
        if (model.FollowProgress(region.Id) is not null)
        {
            var tracking = new ProgressBar
            { IsIndeterminate = true, Width = 36, MinWidth = 36,
                VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(tracking, Strings.Hide_Following);
            mark.Children.Add(tracking);
        }
        else if (trouble is not null)
        {
            var warning = Icons.Make("\uF882", 13,
                Palette.Warning, filled: true);
            ToolTip.SetTip(warning, trouble);
            mark.Children.Add(warning);
        }
        return mark;
    }

    /// <summary>Changes whenever what the mark shows does, so the panel redraws it.</summary>
    public static string Signature(EditorModel model, BlurRegion region) =>
        string.Join(":", region.Follow?.Target, model.FollowProgress(region.Id) is null,
            model.FollowProblemOf(region.Id), region.FirstLost());
}

/// <summary>
/// Editing surface for one blur region at the current time, given as a function so every use reads
/// the latest time.
/// </summary>
public sealed partial class FollowCanvas : FrameCanvas
{
    private readonly BlurRegion _region;
    private readonly Func<double> _time;
    public event Action? Changed;
    public event Action<bool>? Released; // true when an anchor changed

    /// <summary>
    /// The base class receives the time once, at construction; this class calls time() again
    /// whenever it needs it.
    /// </summary>
    public FollowCanvas(EditorModel model, BlurRegion region, Func<double> time)
        : base(model, time())
    { _region = region; _time = time; }

    /// <summary>True when the field is drawn at the anchor's own moment, so a
    /// drag edits the anchor; otherwise it creates a keyframe.</summary>
    public bool EditsAnchor => _region.Follow is not { } follow ||
        Math.Abs(follow.Anchor.Time - _time()) <= 0.05;

    private Mode _mode = Mode.None;
    private Point _anchor;
    private Size _offset;

    /// <summary>
    /// Recomputed on every access from the region's shape at the current time.
    /// </summary>
    private RectD Current => _region.AreaAt(_time());
    private Rect Area
    {
        get { var r = Current; return new Rect(ToView(r.X, r.Y),
            ToView(r.X + r.Width, r.Y + r.Height)); }
    }

    private static Point[] Corners(Rect r) =>
        [ r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight ];

    private bool IsLost(double time) => _region.Follow?.Lost.Any(s => s.Contains(time)) == true;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts an edit, and _mode stays None for other buttons.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(this);
        var rect = Area;
        var corners = Corners(rect);
        // A grip is a corner within 12 px on both axes. The corners are ordered TL, TR, BL, BR, so
        // 3 − grip is the opposite corner (TL↔BR, TR↔BL). That corner is pinned as the anchor, and
        // resizing then behaves like drawing.
        int grip = Array.FindIndex(corners, c =>
            Math.Abs(c.X - point.X) < 12 && Math.Abs(c.Y - point.Y) < 12);
        var current = Current;
        if (grip >= 0) { _mode = Mode.Resize; _anchor = Normalized(corners[3 - grip]); }
        else if (rect.Contains(point))
        {
            _mode = Mode.Move;
            var at = Normalized(point);
            // The offset from the top-left is kept, so the rectangle moves without snapping its
            // corner to the pointer.
            _offset = new Size(at.X - current.X, at.Y - current.Y);
        }
        else { _mode = Mode.Draw; _anchor = Normalized(point); }
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_mode == Mode.None) return;
        var point = Normalized(e.GetPosition(this));
        var current = Current;
        RectD next;
        // Clamping keeps the rectangle inside the frame. For example, with width 0.3 and a
        // requested X of 0.8, X becomes 0.7.
        if (_mode == Mode.Move)
            next = new RectD(
                Math.Clamp(point.X - _offset.Width, 0, 1 - current.Width),
                Math.Clamp(point.Y - _offset.Height, 0, 1 - current.Height),
                current.Width, current.Height);
        else
        {
            // Both drawing and resizing span a rectangle between the fixed anchor and the pointer.
            var (x, y, w, h) = BlurRegion.Spanning(
                new PointD(_anchor.X, _anchor.Y),
                new PointD(point.X, point.Y));
            next = new RectD(x, y, w, h);
        }
        // Every move writes the shape at once and raises Changed, so listeners update during the
        // drag.
        Apply(_region, _time(), next);
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_mode == Mode.None) return;
        _mode = Mode.None;
        e.Pointer.Capture(null);
        // Reports whether the edit touched the anchor (true) or created a keyframe (false).
        Released?.Invoke(EditsAnchor);
    }

    private enum Mode { None, Draw, Move, Resize }

    /// <summary>Reshapes the field drawn at <paramref name="time"/> without
    /// changing where anything else puts it.</summary>
    public static void Apply(BlurRegion region, double time, RectD rect)
    {
        // A region that follows nothing just takes the rectangle as its own fixed area.
        if (region.Follow is not { } follow) { (region.X, region.Y, region.Width, region.Height) = (rect.X, rect.Y, rect.Width, rect.Height); return; }
        // Within 0.05 s of the anchor, the anchor and the base rectangle are replaced, and the
        // tracked path and lost spans are discarded. At any other time, a keyframe is set instead.
        if (Math.Abs(follow.Anchor.Time - time) <= 0.05)
        {
            follow.Anchor = BlurFrame.Of(time, rect);
            (region.X, region.Y, region.Width, region.Height) = (rect.X, rect.Y, rect.Width, rect.Height);
            follow.Path = new(); follow.Lost = new(); // anchored elsewhere, now
        }
        else follow.SetKeyframe(rect, time);
    }
}
