/*
 * Grayscale conversion, morphology, subtraction, edge detection and blob labelling for vision flow
 * nodes, all on CapturedImage buffers read from and written to flow variables. GetImage and
 * SetImage move images between the flow context and these routines. Each operation builds a new
 * image via CloneMetadata, so inputs are never written in place. Erode and Dilate first convert to
 * Gray8. Edge, Subtract and FindBlobs index one byte per pixel and so expect single-channel input,
 * such as ToGray8 output.
 */
using System.Linq;

using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

internal static class VisionNodeImageOps
{
    public static CapturedImage GetImage(IFlowContext context, ResourceValue imageRef)
    {
        // An empty reference is rejected before any lookup. A lookup that yields null raises the
        // second error, which names the variable.
        if (imageRef.IsEmpty) throw new InvalidOperationException("未指定输入图像变量。");
        return context.GetVariable<CapturedImage>(imageRef.Path)
            ?? throw new InvalidOperationException($"输入图像 {imageRef.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。");
    }

    public static void SetImage(IFlowContext context, ResourceValue imageRef, CapturedImage image)
    {
        if (imageRef.IsEmpty) throw new InvalidOperationException("未指定输出图像变量。");
        // The variable name is resolved from the reference with an empty-string fallback before
        // the image is stored under it.
        var name = ResourceValueFlowContextExtensions.ResolveVariableName(context, imageRef, string.Empty);
        ImageNodeVariables.Set(context, name, image);
    }

    public static CapturedImage ToGray8(CapturedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!image.HasData) throw new ArgumentException("图像没有有效像素数据。", nameof(image));
        // Input that is already 8-bit single-channel Gray8 is still copied, so callers always get
        // an independent buffer.
        if (image.PixelFormat == VisionImagePixelFormat.Gray8 && image.Channels == 1 && image.BitsPerPixel == 8)
            return Clone(image);
        // Only 8-bit data with at least three interleaved channels reaches the loop. The stride
        // then comes from Channels, so an alpha byte in 4-channel data is skipped.
        if (image.BitsPerPixel != 8 || image.Channels < 3)
            throw new NotSupportedException($"当前节点只支持 Gray8 或 8-bit RGB/BGR/BGRA/RGBA 图像，实际为 {image.PixelFormat}/{image.BitsPerPixel}bpp。");

        var channels = Math.Max(1, image.Channels);
        var dst = CloneMetadata(image);
        dst.Channels = 1;
        dst.BitsPerPixel = 8;
        dst.PixelFormat = VisionImagePixelFormat.Gray8;
        dst.Data = new byte[image.Width * image.Height];
        for (var i = 0; i < dst.Data.Length; i++)
        {
            var o = i * channels;
            // The red and blue offsets are swapped for BGR layouts. For RGB (200,100,50): 59.8 +
            // 58.7 + 5.7 = 124.2, which rounds to 124.
            var r = image.PixelFormat is VisionImagePixelFormat.Bgr24 or VisionImagePixelFormat.Bgra32 ? image.Data[o + 2] : image.Data[o];
            var g = image.Data[o + 1];
            var b = image.PixelFormat is VisionImagePixelFormat.Bgr24 or VisionImagePixelFormat.Bgra32 ? image.Data[o] : image.Data[o + 2];
            dst.Data[i] = (byte)Math.Clamp((int)Math.Round(r * 0.299 + g * 0.587 + b * 0.114), 0, 255);
        }
        return dst;
    }

    public static CapturedImage Clone(CapturedImage image)
    {
        var dst = CloneMetadata(image);
        // ToArray gives the clone its own pixel array, so edits to either image do not affect the
        // other.
        dst.Data = image.Data.ToArray();
        return dst;
    }

    public static CapturedImage CloneMetadata(CapturedImage image)
    {
        var dst = new CapturedImage
        {
            Width = image.Width,
            Height = image.Height,
            Channels = image.Channels,
            BitsPerPixel = image.BitsPerPixel,
            PixelFormat = image.PixelFormat,
            SourcePath = image.SourcePath,
            Timestamp = image.Timestamp,
            CameraId = image.CameraId,
            FrameNumber = image.FrameNumber,
        };
        // Metadata entries are copied one by one into the new image's own dictionary. The values
        // themselves are shared.
        foreach (var (key, value) in image.Metadata) dst.Metadata[key] = value;
        return dst;
    }

    /// <summary>
    /// Applies the operation count times, feeding each result into the next. A count of zero or
    /// less returns the same instance unchanged.
    /// </summary>
    public static CapturedImage Repeat(CapturedImage image, int count, Func<CapturedImage, CapturedImage> operation)
    {
        var current = image;
        for (var i = 0; i < count; i++) current = operation(current);
        return current;
    }

    public static CapturedImage Erode(CapturedImage image, int radius) => MinMaxFilter(image, radius, false);
    public static CapturedImage Dilate(CapturedImage image, int radius) => MinMaxFilter(image, radius, true);

    public static CapturedImage Subtract(CapturedImage a, CapturedImage b)
    {
        var dst = CloneMetadata(a);
        dst.Data = new byte[a.Data.Length];
        // The difference is clamped at zero, so 50 − 80 gives 0. b must be at least as long as a,
        // or the index throws.
        for (var i = 0; i < a.Data.Length; i++) dst.Data[i] = (byte)Math.Clamp(a.Data[i] - b.Data[i], 0, 255);
        return dst;
    }

    public static CapturedImage Edge(CapturedImage image, string method, int threshold)
    {
        var dst = CloneMetadata(image);
        dst.Data = new byte[image.Data.Length];
        var w = image.Width; var h = image.Height;
        // The loops skip the outer one-pixel ring, so border pixels stay 0 in the output.
        for (var y = 1; y < h - 1; y++)
        {
            for (var x = 1; x < w - 1; x++)
            {
                var gx = 0; var gy = 0;
                // "Laplacian" uses the 4-neighbour kernel: centre×4 minus up, down, left and
                // right, taken as an absolute value. Values below the threshold become 0.
                if (string.Equals(method, "Laplacian", StringComparison.OrdinalIgnoreCase))
                {
                    var c = image.Data[y * w + x] * 4;
                    var value = Math.Abs(c - image.Data[(y - 1) * w + x] - image.Data[(y + 1) * w + x] - image.Data[y * w + x - 1] - image.Data[y * w + x + 1]);
                    dst.Data[y * w + x] = (byte)(value >= threshold ? Math.Clamp(value, 0, 255) : 0);
                    continue;
                }
                // "Prewitt" weights the middle row and column by 1. Any other method string gets
                // Sobel's weight of 2.
                var scale = string.Equals(method, "Prewitt", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                gx += -image.Data[(y - 1) * w + x - 1] + image.Data[(y - 1) * w + x + 1];
                gx += -scale * image.Data[y * w + x - 1] + scale * image.Data[y * w + x + 1];
                gx += -image.Data[(y + 1) * w + x - 1] + image.Data[(y + 1) * w + x + 1];
                gy += -image.Data[(y - 1) * w + x - 1] - scale * image.Data[(y - 1) * w + x] - image.Data[(y - 1) * w + x + 1];
                gy += image.Data[(y + 1) * w + x - 1] + scale * image.Data[(y + 1) * w + x] + image.Data[(y + 1) * w + x + 1];
                // The gradient magnitude is capped at 255 and truncated. For example, gx=100 and
                // gy=0 gives 100, which is kept only if it is at least the threshold.
                var magnitude = (int)Math.Min(255d, Math.Sqrt(gx * gx + gy * gy));
                dst.Data[y * w + x] = (byte)(magnitude >= threshold ? magnitude : 0);
            }
        }
        return dst;
    }

    public static IReadOnlyList<BlobAnalysisResult> FindBlobs(CapturedImage image, int threshold, int minArea, int maxArea, bool eightConnected)
    {
        var w = image.Width;
        var h = image.Height;
        // Pixels are marked visited when they are enqueued, so each foreground pixel joins exactly
        // one blob.
        var visited = new bool[image.Data.Length];
        var result = new List<BlobAnalysisResult>();
        var nextLabel = 0;
        var dirs = eightConnected
            ? new[] { (-1, -1), (0, -1), (1, -1), (-1, 0), (1, 0), (-1, 1), (0, 1), (1, 1) }
            : new[] { (0, -1), (-1, 0), (1, 0), (0, 1) };
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var start = y * w + x;
                if (visited[start] || image.Data[start] < threshold) continue;
                // The label is incremented for every component, including those later dropped by
                // the area filter, so the labels in the result can skip numbers.
                nextLabel++;
                var queue = new Queue<(int X, int Y)>();
                queue.Enqueue((x, y)); visited[start] = true;
                var area = 0; long sumX = 0; long sumY = 0;
                var minX = x; var maxX = x; var minY = y; var maxY = y;
                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    area++; sumX += p.X; sumY += p.Y;
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                    foreach (var (dx, dy) in dirs)
                    {
                        var nx = p.X + dx; var ny = p.Y + dy;
                        if (nx < 0 || nx >= w || ny < 0 || ny >= h) continue;
                        var i = ny * w + nx;
                        if (visited[i] || image.Data[i] < threshold) continue;
                        visited[i] = true;
                        queue.Enqueue((nx, ny));
                    }
                }
                if (area < minArea || area > maxArea) continue;
                // The centroid is the mean pixel coordinate and the rectangle bounds are
                // inclusive. For pixels (2,3) and (3,3): area 2, centroid (2.5,3), rect (2,3,2,1).
                result.Add(new BlobAnalysisResult(nextLabel, area, new VisionPoint((double)sumX / area, (double)sumY / area), new VisionRect(minX, minY, maxX - minX + 1, maxY - minY + 1)));
            }
        }
        return result;
    }

    private static CapturedImage MinMaxFilter(CapturedImage image, int radius, bool useMax)
    {
        var gray = ToGray8(image);
        // A negative radius is treated as 0, which returns a grayscale copy.
        radius = Math.Max(0, radius);
        if (radius == 0) return Clone(gray);
        var dst = CloneMetadata(gray);
        dst.Data = new byte[gray.Data.Length];
        for (var y = 0; y < gray.Height; y++)
        {
            for (var x = 0; x < gray.Width; x++)
            {
                var value = useMax ? 0 : 255;
                // The (2r+1)² window is clipped at the image edges, so border pixels take their
                // min or max over fewer neighbours. Radius 1 gives a 3×3 window.
                for (var dy = -radius; dy <= radius; dy++)
                {
                    var ny = y + dy;
                    if (ny < 0 || ny >= gray.Height) continue;
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        var nx = x + dx;
                        if (nx < 0 || nx >= gray.Width) continue;
                        var p = gray.Data[ny * gray.Width + nx];
                        value = useMax ? Math.Max(value, p) : Math.Min(value, p);
                    }
                }
                dst.Data[y * gray.Width + x] = (byte)value;
            }
        }
        return dst;
    }
}
