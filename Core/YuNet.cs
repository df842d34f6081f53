/*
 * Prepares frames for the YuNet face detector and turns its output back into face boxes. Input
 * spreads BGRA pixels into three planes sized by Padded. Decode walks each stride's grid in the
 * detector outputs, then scores and sizes each cell's box. It hands the candidates to Suppress,
 * which keeps the best non-overlapping ones using IntersectionOverUnion.
 */
namespace TorveTra.Core;

/// <summary>Input and output of the YuNet face detector: the picture as planar channels padded to a
/// multiple of 32, and the detector's per-stride grids decoded into face boxes.</summary>
public static class YuNet
{
    public static readonly int[] Strides = [8, 16, 32];

    /// <summary>
    /// Rounds up to a multiple of 32, never below 32: 0 or 1 gives 32, and 33 gives 64.
    /// </summary>
    public static int Padded(int side) => (Math.Max(side, 1) + 31) / 32 * 32;

    public static float[] Input(byte[] bgra, int width, int height, int paddedWidth, int paddedHeight)
    {
        var input = new float[3 * paddedWidth * paddedHeight];
        var plane = paddedWidth * paddedHeight;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The source is packed at 4 bytes per pixel at the real width, while the target
                // indexes the padded plane. Padding cells stay 0. The first three bytes go raw
                // (0–255) into their own planes, and the fourth is dropped.
                var source = (y * width + x) * 4;
                var target = y * paddedWidth + x;
                input[target] = bgra[source];
                input[plane + target] = bgra[source + 1];
                input[2 * plane + target] = bgra[source + 2];
            }
        }
        return input;
    }

    public static List<FaceBox> Decode(
        IReadOnlyList<float[]> cls, IReadOnlyList<float[]> obj, IReadOnlyList<float[]> bbox,
        int paddedWidth, int paddedHeight, double threshold = 0.6, double overlap = 0.3)
    {
        var faces = new List<FaceBox>();
        for (var level = 0; level < Strides.Length; level++)
        {
            var stride = Strides[level];
            // A padded width of 640 gives 80, 40 and 20 columns across the three strides.
            var columns = paddedWidth / stride;
            var rows = paddedHeight / stride;
            var classes = cls[level];
            var objects = obj[level];
            var boxes = bbox[level];
            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < columns; x++)
                {
                    var i = y * columns + x;
                    // The box output holds four values per cell; cells beyond any supplied array
                    // are skipped.
                    if (i >= classes.Length || i >= objects.Length || i * 4 + 3 >= boxes.Length) continue;
                    // The score is the geometric mean of the clamped scores: 1 and 0.49 give 0.7.
                    var score = Math.Sqrt(Math.Clamp(classes[i], 0f, 1f) * Math.Clamp(objects[i], 0f, 1f));
                    if (score < threshold) continue;
                    // Offsets are in cell units added to the cell index, then scaled by the
                    // stride: cell 2 with offset 0.5 at stride 8 centres at 20.
                    double centerX = (x + boxes[i * 4]) * stride;
                    double centerY = (y + boxes[i * 4 + 1]) * stride;
                    // Sizes are exponentials times the stride, so a raw value of 0 gives one
                    // stride.
                    var w = Math.Exp(boxes[i * 4 + 2]) * stride;
                    var h = Math.Exp(boxes[i * 4 + 3]) * stride;
                    faces.Add(new FaceBox(new RectD(centerX - w / 2, centerY - h / 2, w, h), score));
                }
            }
        }
        return Suppress(faces, overlap);
    }

    /// <summary>Keeps the best-scoring faces, dropping any that overlap a kept one by more than
    /// <paramref name="overlap"/>.</summary>
    public static List<FaceBox> Suppress(IEnumerable<FaceBox> faces, double overlap)
    {
        var kept = new List<FaceBox>();
        foreach (var face in faces.OrderByDescending(f => f.Score))
        {
            // Faces are taken best first, so a kept face beats every lower-scoring face that
            // overlaps it by more than the limit.
            if (kept.All(k => IntersectionOverUnion(k.Box, face.Box) <= overlap)) kept.Add(face);
        }
        return kept;
    }

    public static double IntersectionOverUnion(RectD a, RectD b)
    {
        var overlap = a.Intersection(b);
        if (overlap.IsEmpty) return 0;
        var shared = overlap.Width * overlap.Height;
        // For example, two 10 × 10 boxes sharing a 5 × 10 strip give 50 / (100 + 100 − 50), which
        // is one third.
        return shared / (a.Width * a.Height + b.Width * b.Height - shared);
    }
}
