/*
 * Finds faces in a BGRA frame, or in part of one, by running one shared ONNX session. Detect clips
 * and rescales the search area with Resample and has the YuNet helpers pad it and build the input
 * tensor. It runs the session under a lock, decodes the nine named outputs and maps each box back
 * into frame pixels. The constructor loads the model from the given path, or else from the
 * application's model assets, and Dispose releases the session.
 */
using TorveTra.Core;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TorveTra.Tracking;

public sealed class FaceDetector : IFaceDetector, IDisposable
{
    public const string ModelFile = "face_detection_yunet_2026may.onnx";

    private readonly InferenceSession _session;
    private readonly Lock _lock = new();

    public FaceDetector(string? model = null)
    {
        // The thread count is half the processors, held between 1 and 4, so 16 cores give 4 and a
        // single core gives 1 instead of 0.
        SessionOptions options = new()
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
        };

        _session = new InferenceSession(
            model ?? TorveTra.Foundation.AppInfo.AssetPath("Models", ModelFile), options);
    }

    public IReadOnlyList<FaceBox> Detect(AnalysisFrame frame, RectD? within)
    {
        byte[] colours = frame.Bgra
            ?? throw new ArgumentException("the frame has no colours", nameof(frame));

        // The area is clipped to the frame, and anything under 4 pixels on a side returns an empty
        // list instead of reaching the model.
        RectD area = (within ?? frame.Bounds).Intersection(frame.Bounds);
        if (area.IsEmpty || area.Width < 4 || area.Height < 4)
        {
            return Array.Empty<FaceBox>();
        }

        // Large areas are shrunk to 640 pixels on the longer side; small ones
        // are enlarged towards 320, at most three times.
        double longest = Math.Max(area.Width, area.Height);
        // A 1280×720 area gives ratio 0.5 and becomes 640×360. A 100×80 area gives 3.2, which is
        // capped to 3, so it becomes 300×240. A 400-pixel side keeps ratio 1.
        double ratio = longest > 640 ? 640 / longest
            : longest < 320 ? Math.Min(320 / longest, 3) : 1;
        // Each side is kept to at least 8 pixels even after rounding.
        int width = Math.Max(8, (int)Math.Round(area.Width * ratio));
        int height = Math.Max(8, (int)Math.Round(area.Height * ratio));

        byte[] plane = Resample(colours, frame.Width, frame.Height, area, width, height);
        int paddedWidth = YuNet.Padded(width);
        int paddedHeight = YuNet.Padded(height);

        Memory<float> input = YuNet.Input(plane, width, height, paddedWidth, paddedHeight);
        DenseTensor<float> tensor = new(input, [1, 3, paddedHeight, paddedWidth]);

        List<FaceBox> found;
        // Calls from different threads take turns on the session, and all outputs are copied out
        // before the results are disposed at the end of this scope.
        using (_lock.EnterScope())
        {
            using var results = _session.Run([NamedOnnxValue.CreateFromTensor("input", tensor)]);

            // First throws if the model has no output with that name.
            float[] Output(string name) =>
                results.First(r => r.Name == name).AsEnumerable<float>().ToArray();

            found = YuNet.Decode(
                [Output("cls_8"), Output("cls_16"), Output("cls_32")],
                [Output("obj_8"), Output("obj_16"), Output("obj_32")],
                [Output("bbox_8"), Output("bbox_16"), Output("bbox_32")],
                paddedWidth, paddedHeight, 0.6, 0.3);
        }

        // Back to the frame's own pixels.
        double scaleX = area.Width / width;
        // A 1280-wide area resampled to 640 gives scaleX 2, so a box at x 100 maps to area.X +
        // 200.
        double scaleY = area.Height / height;
        return found
            .Select(f => new FaceBox(new RectD(
                area.X + f.Box.X * scaleX,
                area.Y + f.Box.Y * scaleY,
                f.Box.Width * scaleX,
                f.Box.Height * scaleY), f.Score))
            .ToList();
    }

    /// <summary>Bilinear resample of an area of a BGRA image to the given
    /// size, all four channels.</summary>
    internal static byte[] Resample(
        byte[] bgra, int width, int height, RectD area, int toWidth, int toHeight)
    {
        // The output keeps all four channels at four bytes per pixel, row after row.
        byte[] plane = new byte[toWidth * toHeight * 4];
        double stepX = area.Width / toWidth;
        double stepY = area.Height / toHeight;

        for (int y = 0; y < toHeight; y++)
        {
            // Pixel centres are lined up. With stepY 2, output row 0 samples source row 0.5, so it
            // blends rows 0 and 1 equally. The clamp repeats the edge rows.
            double sourceY = Math.Clamp(area.Y + ((y + 0.5) * stepY) - 0.5, 0, height - 1);
            int y0 = (int)sourceY;
            // At the last row, y1 equals y0 so the index stays inside the image.
            int y1 = Math.Min(y0 + 1, height - 1);
            double fy = sourceY - y0;

            for (int x = 0; x < toWidth; x++)
            {
                double sourceX = Math.Clamp(area.X + ((x + 0.5) * stepX) - 0.5, 0, width - 1);
                int x0 = (int)sourceX;
                int x1 = Math.Min(x0 + 1, width - 1);
                double fx = sourceX - x0;

                for (int channel = 0; channel < 4; channel++)
                {
                    // Neighbours are blended horizontally by fx, and then the two rows are blended
                    // vertically by fy.
                    double top = (bgra[((y0 * width) + x0) * 4 + channel] * (1 - fx))
                               + (bgra[((y0 * width) + x1) * 4 + channel] * fx);
                    double bottom = (bgra[((y1 * width) + x0) * 4 + channel] * (1 - fx))
                                  + (bgra[((y1 * width) + x1) * 4 + channel] * fx);
                    plane[((y * toWidth) + x) * 4 + channel] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
                }
            }
        }

        return plane;
    }

    /// <summary>
    /// The session is not usable after this.
    /// </summary>
    public void Dispose()
    {
        _session.Dispose();
    }
}
