/*
 * Defines the shared scene (capture rectangle, thumbnail card rectangle and scale unit) and the
 * small numeric helpers that every animation frame uses. AnimationScene places a reference card
 * and derives the scale from an 800×500 reference. AnimationMath wraps CaptureMotion's easing and
 * interpolation and adds clamping and quintic smoothing. AnimationRandom hashes a seed and an
 * index into repeatable noise, so the same progress always produces the same glitch.
 */
namespace TorveTra.Animation;

/// <summary>動畫場景共享的兩個矩形與尺規。</summary>
/// <param name="Source">截取區框（動畫的起點）。</param>
/// <param name="Card">卡片區框（動畫的終點）。</param>
/// <param name="Unit">比例尺</param>
public readonly record struct AnimationScene(
    MotionRect Source,
    MotionRect Card,
    double Unit = 1,
    bool IsFullScreen = false)
{
    /// <summary>與預覽共用的卡片矩形：靠截取框左下角，寬 112×單位，高依截取框長寬比取 56…100 單位。</summary>
    /// <param name="frameHeight">截取框高度（像素）——卡片沿它的底邊對齊。</param>
    /// <param name="unit">比例尺。</param>
    public static MotionRect ReferenceCard(MotionRect source, double frameHeight, double unit)
    {
        // Card height is 112 × aspect ratio, clamped to 56…100 units, and Max(width, 1) guards
        // against a zero width; for example a source of 800×500 gives 112·500/800 = 70.
        double baseHeight = System.Math.Max(56.0, System.Math.Min(100.0, 112.0 * source.Height / System.Math.Max(source.Width, 1.0)));
        // Anchored 24 units in from the left and 24 units up from the frame's bottom edge; with
        // unit 1 and the 70-unit height above, it is (24, frameHeight − 94, 112, 70).
        return new MotionRect(24 * unit, frameHeight - (24 + baseHeight) * unit, 112 * unit, baseHeight * unit);
    }

    /// <summary>比例尺：以截取區的尺寸相對於 800×500 參考畫面量度。</summary>
    public static double UnitFor(double width, double height) => System.Math.Min(width / 800, height / 500);
}

/// <summary>
/// 動畫幾何小工具集。
/// </summary>
public static class AnimationMath
{
    /// <summary>緩出。</summary>
    public static double EaseOut(double t) => CaptureMotion.EaseOut(t);

    /// <summary>緩入緩出。</summary>
    public static double EaseInOut(double t) => CaptureMotion.EaseInOut(t);

    /// <summary>越界回彈：終點前衝出 s 再回落，s = 0.6。</summary>
    public static double BackOut(double t) => CaptureMotion.BackOut(t, 0.6);

    /// <summary>兩數線性插值。</summary>
    public static double Lerp(double a, double b, double t) => CaptureMotion.Lerp(a, b, t);

    /// <summary>兩點之間的線性插值。</summary>
    public static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double t) => (Lerp(a.X, b.X, t), Lerp(a.Y, b.Y, t));

    /// <summary>二次貝茲曲線上的點。</summary>
    public static (double X, double Y) Bezier((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, double t) => CaptureMotion.Bezier(p0, p1, p2, t);

    /// <summary>中心點＋寬高的矩形。</summary>
    public static MotionRect Box((double X, double Y) center, double width, double height) => MotionRect.Around(center.X, center.Y, width, height);

    /// <summary>把進度壓在 0…1。</summary>
    public static double Clamp(double t) => System.Math.Clamp(t, 0.0, 1.0);

    /// <summary>五次的「平滑步進」，比三次更平緩，用於淡入淡出。</summary>
    public static double Smoother(double t)
    {
        // Clamping first keeps the polynomial flat outside 0…1, so callers can pass unbounded
        // ramps such as (t − 0.8)/0.2.
        t = Clamp(t);
        // 6t⁵ − 15t⁴ + 10t³, which gives 0 at 0, 1 at 1 and 0.5 at 0.5, with zero first and second
        // derivatives at both ends.
        return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
    }

    /// <summary>矩形的中心點。</summary>
    public static (double X, double Y) Center(MotionRect rect) => (rect.CenterX, rect.CenterY);
}

/// <summary>完全決定性的關鍵影格噪點。</summary>
public static class AnimationRandom
{
    /// <summary>依種子與索引取 0…1 的近均勻數，相同輸入必得相同結果。</summary>
    public static double Value(long seed, long index)
    {
        // Unchecked multiplies and xor-shifts wrap on overflow by design, scattering neighbouring
        // seeds and indexes to unrelated bit patterns.
        long value = unchecked((seed + 1) * -7046029254386353131L + index);
        value = unchecked((value ^ (long)((ulong)value >> 30)) * -4658895280553007687L);
        value = unchecked((value ^ (long)((ulong)value >> 27)) * -7723592293110705685L);
        long mixed = value ^ (long)((ulong)value >> 31);
        // The unsigned shift keeps the top 53 bits, and dividing by 2^53 maps them into [0, 1) at
        // double precision.
        return (mixed >>> 11) / 9007199254740992.0;
    }

    /// <summary>以 40 倍於進度取整作種子。</summary>
    public static int Seed(double t) => (int)System.Math.Floor(t * 40);

    /// <summary>18 個平移噪點，振幅 amount——把 (2·value − 1)·amount 截成整數、取非負後乘以像素。</summary>
    public static double[] Glitch(int seed, int amount, double pixel)
    {
        var result = new double[18];
        // A zero or negative amplitude yields all zeros, with no shifts.
        if (amount <= 0)
        {
            return result;
        }
        for (int index = 0; index < result.Length; index++)
        {
            // Negative shifts clamp to 0, so about half the entries stay still; for example value
            // 0.8 with amount 6 gives (1.6 − 1)·6 = 3.6, truncated to 3, which is 3 × pixel.
            result[index] = (2 * Value(seed, index) - 1) * amount is var shift ? System.Math.Max(0, System.Math.Truncate(shift)) * pixel : 0;
        }
        return result;
    }

    /// <summary>0.55…1.0 的閃爍亮度。</summary>
    public static double Flicker(int seed) => 0.55 + 0.45 * Value(seed, 18);
}
