/*
 * Builds the layer list for one frame of each capture-to-card animation at a progress clamped to
 * 0…1. Layers dispatches by animation kind. Each private builder interpolates from scene.Source to
 * scene.Card with its own timing: Genie uses staggered horizontal bands, Polaroid a lifted photo
 * on a curved path, Shatter a grid of tiles on curved paths, Flip a turning card with a back face,
 * and Shutter an iris blink followed by trailing ghosts and a ring. Most builders end by fading in
 * a card-styled PictureLayer over the card rectangle.
 */
namespace TorveTra.Animation;

/// <summary>
/// 五種致意（匯出）動畫。
/// </summary>
public static class ExportAnimation
{
    public const int GenieBands = 80;
    public const int ShatterColumns = 8;
    public const int ShatterRows = 6;

    /// <summary>進度 t 的影格：依動畫逐型對應到各圖層組合成的完整稿。</summary>
    public static System.Collections.Generic.IReadOnlyList<AnimationLayer> Layers(CaptureAnimation animation, AnimationScene scene, double t)
    {
        // NaN becomes 0 before clamping, so every builder can assume 0 ≤ t ≤ 1; an unlisted
        // animation yields an empty frame.
        t = AnimationMath.Clamp(double.IsNaN(t) ? 0 : t);
        return animation switch
        {
            CaptureAnimation.Genie => Genie(scene, t),
            CaptureAnimation.Polaroid => Polaroid(scene, t),
            CaptureAnimation.Shatter => Shatter(scene, t),
            CaptureAnimation.Flip => Flip(scene, t),
            CaptureAnimation.Shutter => Shutter(scene, t),
            _ => new System.Collections.Generic.List<AnimationLayer>(),
        };
    }

    #region 共用工具

    /// <summary>
    /// Radius and inset scale with the unit, and the inset grows with the card factor (0 gives no
    /// inset, 1 gives 4 units); negative shadow is floored at 0.
    /// </summary>
    private static PictureLayer Piece(AnimationScene scene, MotionRect box, double radius = 6, double card = 0, double shadow = 1, double opacity = 1)
        => new(box) { Radius = radius * scene.Unit, Card = card, Inset = 4 * scene.Unit * card, Opacity = opacity, Shadow = System.Math.Max(0, shadow), Unit = scene.Unit, Darkens = true };

    /// <summary>截取框與卡片之間、於進度 e 的矩形。</summary>
    private static MotionRect Between(AnimationScene scene, double e)
    {
        MotionRect source = scene.Source, card = scene.Card;
        return AnimationMath.Box(AnimationMath.Lerp(AnimationMath.Center(source), AnimationMath.Center(card), e), AnimationMath.Lerp(source.Width, card.Width, e), AnimationMath.Lerp(source.Height, card.Height, e));
    }

    #endregion

    #region 神燈

    private static System.Collections.Generic.List<AnimationLayer> Genie(AnimationScene scene, double t)
    {
        MotionRect source = scene.Source, card = scene.Card;
        const double n = GenieBands;
        var layers = new System.Collections.Generic.List<AnimationLayer>(GenieBands + 1);
        for (int i = 0; i < GenieBands; i++)
        {
            // Row 0 is the top band, and w runs 0 … 79/80 down the frame.
            double w = i / n;      // 行 i 在框內的相對位置
            // 每行的起動延遲不同——靠下的行先動，靠上的行延遲較多、隨後跟上
            double g = (1 - w) * 0.5;
            // The start delay is g·0.55, at most 0.275 for the top row; for the top row at t = 0.5
            // the raw progress is (0.5 − 0.275)/0.725 ≈ 0.31, while the bottom row is near 0.5.
            // Every row still reaches 1 at t = 1.
            double a = AnimationMath.EaseInOut(AnimationMath.Clamp((t - g * 0.55) / (1 - g * 0.55)));
            // 該行在截取框與卡片之間的位置與尺寸
            double center = AnimationMath.Lerp(source.Top + w * source.Height, card.Top + w * card.Height, a);
            double height = AnimationMath.Lerp(source.Height / n, card.Height / n, a);
            double left = AnimationMath.Lerp(source.Left, card.Left, a);
            double right = AnimationMath.Lerp(source.Right, card.Right, a);
            // 多加約一像素，蓋住相鄰行之間的縫
            double o = height + System.Math.Max(0.9 * scene.Unit, 1);
            // center holds the band's top edge, so o/2 is added to reach its middle; the last
            // rectangle selects the band's horizontal strip of the picture in 0…1 coordinates.
            layers.Add(new TileLayer(((left + right) / 2, center + o / 2), right - left, o, 0, new MotionRect(0, w, 1, 1 / n)));
        }
        if (t > 0.85)
        {
            // Over the last 15% the card overlay ramps e from 0 to 1, which drives both its card
            // styling and its shadow.
            double e = (t - 0.85) / 0.15;
            layers.Add(Piece(scene, card, 6, e, e, 1));
        }
        return layers;
    }

    #endregion

    #region 寶麗來

    /// <summary>飛行期從 0 轉到 728°，最後 15% 以衰減擺動回到 0。</summary>
    public static double PolaroidAngle(double u)
    {
        if (u < 0.85)
        {
            // 728° is two full turns plus 8°, so the flight ends visually tilted by 8°.
            return AnimationMath.Lerp(0, 728.0, AnimationMath.EaseOut(u / 0.85));
        }
        double v = (u - 0.85) / 0.15;
        // The settle starts at 8·cos 0 = 8°, which matches that tilt, then swings through a
        // decaying cosine to 0 at v = 1.
        return 8 * System.Math.Cos(v * System.Math.PI * 2.5) * (1 - v);
    }

    private static PhotoLayer Photo(AnimationScene scene, (double X, double Y) center, double width, double height, double angle, double card = 1, double border = 6, double shadow = 1)
    {
        double unit = scene.Unit;
        // Width and height are floored at 4 units, so the photo never collapses.
        return new PhotoLayer(center, System.Math.Max(4 * unit, width), System.Math.Max(4 * unit, height), angle)
        {
            Card = card, Border = border * unit, Shadow = shadow, Radius = 8 * unit, Unit = unit,
        };
    }

    private static System.Collections.Generic.List<AnimationLayer> Polaroid(AnimationScene scene, double t)
    {
        MotionRect source = scene.Source, card = scene.Card;
        double unit = scene.Unit;
        (double X, double Y) frame = AnimationMath.Center(source);
        // 整段切成「拿起」（0.15）與「飛行」（0.85）兩段
        if (t < 0.15)
        {
            // During the lift the photo stays centred on the frame, growing by up to 28×40 units,
            // while card style, border (0.1 → 14.1 units) and shadow ramp in with e.
            double e = t / 0.15;
            // 截取框略微放大＋邊框加寬——「拿起」的感覺
            return new System.Collections.Generic.List<AnimationLayer>(1)
            {
                Photo(scene, frame, source.Width + 28 * unit * e, source.Height + 40 * unit * e, 0, e, 14 * e + 0.1, e),
            };
        }
        // The flight re-times the remaining 85% to u in 0…1.
        double u = (t - 0.15) / 0.85;
        double a = AnimationMath.EaseOut(u);
        (double X, double Y) point = AnimationMath.Bezier(frame, (frame.X - 120 * unit, frame.Y - 180 * unit), AnimationMath.Center(card), AnimationMath.EaseInOut(u));
        return new System.Collections.Generic.List<AnimationLayer>(1)
        {
            Photo(scene, point, AnimationMath.Lerp(source.Width + 28 * unit, card.Width + 14 * unit, a), AnimationMath.Lerp(source.Height + 40 * unit, card.Height + 20 * unit, a), PolaroidAngle(u), 1, AnimationMath.Lerp(14, 6, a), 1),
        };
    }

    #endregion

    #region 碎裂

    private static System.Collections.Generic.List<AnimationLayer> Shatter(AnimationScene scene, double t)
    {
        MotionRect source = scene.Source, card = scene.Card;
        double unit = scene.Unit;
        const double columns = ShatterColumns, rows = ShatterRows;
        var layers = new System.Collections.Generic.List<AnimationLayer>((int)(columns * rows + 1));
        for (int i = 0; i < ShatterColumns * ShatterRows; i++)
        {
            // Row-major indexing uses integer division for r; for example i = 13 gives column 5,
            // row 1.
            double c = i % ShatterColumns, r = i / ShatterColumns;
            (double delay, double xOffset, double yOffset, double rotation) = CaptureMotion.ShatterTiles[i];
            // Each tile's delay, curve offsets and peak rotation come from the ShatterTiles table,
            // indexed by tile number.
            double a = AnimationMath.EaseInOut(AnimationMath.Clamp((t - delay) / (1 - delay)));
            (double X, double Y) from = (source.Left + (c + 0.5) * source.Width / columns, source.Top + (r + 0.5) * source.Height / rows);
            (double X, double Y) to = (card.Left + (c + 0.5) * card.Width / columns, card.Top + (r + 0.5) * card.Height / rows);
            (double X, double Y) control = ((from.X + to.X) / 2 + xOffset * unit, (from.Y + to.Y) / 2 + yOffset * unit);
            (double X, double Y) p = AnimationMath.Bezier(from, control, to, a);
            // 多加 max(單位, 1) 像素，蓋住行列之間的縫
            double margin = System.Math.Max(unit, 1);
            double tileWidth = AnimationMath.Lerp(source.Width / columns, card.Width / columns, a) + margin;
            double tileHeight = AnimationMath.Lerp(source.Height / rows, card.Height / rows, a) + margin;
            // The rotation follows sin(aπ), so tiles are level at the start and on arrival and
            // turn most mid-flight; the last rectangle picks the tile's cell of the picture.
            layers.Add(new TileLayer(p, tileWidth, tileHeight, rotation * System.Math.Sin(a * System.Math.PI), new MotionRect((double)c / columns, r / rows, 1 / columns, 1 / rows)));
        }
        if (t > 0.9)
        {
            // The card overlay fades in only over the final 10%.
            double e = (t - 0.9) / 0.1;
            layers.Add(Piece(scene, card, 6, e, e, 1));
        }
        return layers;
    }

    #endregion

    #region 翻轉

    private static System.Collections.Generic.List<AnimationLayer> Flip(AnimationScene scene, double t)
    {
        MotionRect source = scene.Source, card = scene.Card;
        double unit = scene.Unit;
        double a = AnimationMath.EaseInOut(t);
        (double X, double Y) c = AnimationMath.Lerp(AnimationMath.Center(source), AnimationMath.Center(card), a);
        double width = AnimationMath.Lerp(source.Width, card.Width, a), height = AnimationMath.Lerp(source.Height, card.Height, a);
        // One full turn of b over the eased progress, with the visible width scaled by |cos b|.
        double b = a * 2 * System.Math.PI, g = System.Math.Abs(System.Math.Cos(b));
        // cos b is negative for a between 0.25 and 0.75, so the middle half shows the back face;
        // at a = 0.5 it is the full-width back.
        if (System.Math.Cos(b) < 0)
        {
            return new System.Collections.Generic.List<AnimationLayer>(1)
            {
                new BackLayer(AnimationMath.Box(c, System.Math.Max(2 * unit, width * g), height), 8 * unit) { Unit = unit },
            };
        }
        return new System.Collections.Generic.List<AnimationLayer>(1)
        {
            Piece(scene, AnimationMath.Box(c, System.Math.Max(4 * unit, width * g), height), 6, System.Math.Min(1, t * 1.5)),
        };
    }

    #endregion

    #region 快門

    private static System.Collections.Generic.List<AnimationLayer> Shutter(AnimationScene scene, double t)
    {
        MotionRect source = scene.Source, card = scene.Card;
        double unit = scene.Unit;
        (double X, double Y) sourceCenter = AnimationMath.Center(source), cardCenter = AnimationMath.Center(card);
        // 0.0 – 0.25 先以光圈眨眼（sin 曲線）
        if (t < 0.25)
        {
            double e = t / 0.25;
            // blink rises 0 → 1 → 0 across the first quarter.
            double blink = System.Math.Sin(e * System.Math.PI);
            // 半徑多加 4 單位，光圈全開時才蓋過四角
            double r = System.Math.Sqrt(source.Width * source.Width + source.Height * source.Height) / 2 * (1 - blink) + 4 * unit;
            var layers = new System.Collections.Generic.List<AnimationLayer>
            {
                Piece(scene, source, 0, 0, 0, 1),
                new IrisLayer(source, sourceCenter, r),
            };
            if (e > 0.5)
            {
                // The flash appears after the iris has shut and its strength falls linearly from 1
                // to 0.
                layers.Add(new FlashLayer(source, 1 - (e - 0.5) / 0.5));
            }
            return layers;
        }
        // 接著六層殘影，每層延遲 0.03 飛向卡片
        double p = (t - 0.25) / 0.75;
        var list = new System.Collections.Generic.List<AnimationLayer>(7);
        for (int i = 0; i < 6; i++)
        {
            // Each later ghost starts 0.03 later, and g reaches 1 once a = 0.7; the last ghost (i
            // = 5) starts at p = 0.15 and arrives at p = 0.85.
            double a = p - i * 0.03;
            double g = AnimationMath.EaseInOut(AnimationMath.Clamp(a / 0.7));
            // 只有第一層不透明，並在接近終點（g > 0.8）時換成卡片樣式；其餘為淡殘影
            MotionRect leaf = AnimationMath.Box(AnimationMath.Lerp(sourceCenter, cardCenter, g), AnimationMath.Lerp(source.Width, card.Width, g), AnimationMath.Lerp(source.Height, card.Height, g));
            // Only ghost 0 casts a shadow and switches to card style after g > 0.8; the others are
            // drawn at opacity 0.12.
            list.Add(Piece(scene, leaf, radius: 6, card: i == 0 && g > 0.8 ? 1 : 0, shadow: i == 0 ? 1 : 0, opacity: i == 0 ? 1 : 0.12));
        }
        if (p > 0.7)
        {
            // 最後在卡片處擴散一圈光環
            double a = (p - 0.7) / 0.3;
            // The ring radius grows from 20 to 110 units with EaseOut, and its alpha falls from
            // 200/255 to 0 by the end.
            list.Add(new RingLayer(cardCenter, (20 + 90 * AnimationMath.EaseOut(a)) * unit, 200 / 255.0 * (1 - a), 4 * unit, 1.5 * unit));
        }
        return list;
    }

    #endregion
}
