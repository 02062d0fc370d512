// Stand-in for the backend's IImagePreprocessor: gray conversion, Gaussian blur, crop and threshold.
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class ImagePreprocessor : IImagePreprocessor
{
    public CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat)
    {
        if (pixelFormat == image.PixelFormat) return Copy(image, image.Width, image.Height, image.Data.ToArray());
        if (pixelFormat != VisionImagePixelFormat.Gray8) throw new NotSupportedException($"不支持转换到 {pixelFormat}。");
        return ToGray8(image);
    }

    /// <summary>
    /// Separable Gaussian over the whole pixels within the radius (1.5 gives 3×3, under 1 leaves the
    /// image as it is), with OpenCV's default sigma for that kernel size; edges repeated; each channel on its own.
    /// </summary>
    public CapturedImage Blur(CapturedImage image, double radius)
    {
        var halfWidth = (int)Math.Floor(radius);
        if (halfWidth <= 0) return Copy(image, image.Width, image.Height, image.Data.ToArray());
        var sigma = 0.3 * (halfWidth - 1) + 0.8;
        var kernel = Enumerable.Range(-halfWidth, 2 * halfWidth + 1).Select(i => Math.Exp(-i * i / (2 * sigma * sigma))).ToArray();
        var sum = kernel.Sum();
        int width = image.Width, height = image.Height, channels = Math.Max(1, image.Channels);
        var horizontal = new double[image.Data.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var c = 0; c < channels; c++)
                {
                    var value = 0d;
                    for (var k = -halfWidth; k <= halfWidth; k++)
                        value += kernel[k + halfWidth] * image.Data[(y * width + Math.Clamp(x + k, 0, width - 1)) * channels + c];
                    horizontal[(y * width + x) * channels + c] = value / sum;
                }

        var data = new byte[image.Data.Length];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var c = 0; c < channels; c++)
                {
                    var value = 0d;
                    for (var k = -halfWidth; k <= halfWidth; k++)
                        value += kernel[k + halfWidth] * horizontal[(Math.Clamp(y + k, 0, height - 1) * width + x) * channels + c];
                    data[(y * width + x) * channels + c] = (byte)Math.Clamp(Math.Round(value / sum), 0, 255);
                }

        return Copy(image, width, height, data);
    }

    /// <summary>The region's bounds clipped to the image; an empty intersection throws.</summary>
    public CapturedImage Crop(CapturedImage image, VisionRegion region)
    {
        var left = Math.Max(0, (int)Math.Floor(region.Bounds.X));
        var top = Math.Max(0, (int)Math.Floor(region.Bounds.Y));
        var right = Math.Min(image.Width, (int)Math.Ceiling(region.Bounds.X + region.Bounds.Width));
        var bottom = Math.Min(image.Height, (int)Math.Ceiling(region.Bounds.Y + region.Bounds.Height));
        if (right <= left || bottom <= top) throw new ArgumentException("裁剪区域与图像没有交集。", nameof(region));
        var channels = Math.Max(1, image.Channels);
        var rowLength = (right - left) * channels;
        var data = new byte[rowLength * (bottom - top)];
        for (var y = top; y < bottom; y++)
            Array.Copy(image.Data, (y * image.Width + left) * channels, data, (y - top) * rowLength, rowLength);
        return Copy(image, right - left, bottom - top, data);
    }

    /// <summary>A byte above the threshold becomes maxValue, any other 0.</summary>
    public CapturedImage Threshold(CapturedImage image, int threshold, int maxValue)
    {
        var high = (byte)Math.Clamp(maxValue, 0, 255);
        return Copy(image, image.Width, image.Height, image.Data.Select(value => value > threshold ? high : (byte)0).ToArray());
    }

    /// <summary>BT.601 luma from Gray8, Rgb24, Bgr24, Rgba32 or Bgra32.</summary>
    internal static CapturedImage ToGray8(CapturedImage image)
    {
        if (image.PixelFormat == VisionImagePixelFormat.Gray8) return image;
        var channels = image.Channels;
        var blueFirst = image.PixelFormat is VisionImagePixelFormat.Bgr24 or VisionImagePixelFormat.Bgra32;
        if (channels < 3 || image.PixelFormat == VisionImagePixelFormat.Unknown)
            throw new NotSupportedException($"不支持的像素格式: {image.PixelFormat}");
        var data = new byte[image.Width * image.Height];
        for (var i = 0; i < data.Length; i++)
        {
            var o = i * channels;
            int r = image.Data[blueFirst ? o + 2 : o], g = image.Data[o + 1], b = image.Data[blueFirst ? o : o + 2];
            data[i] = (byte)Math.Clamp((int)Math.Round(r * 0.299 + g * 0.587 + b * 0.114), 0, 255);
        }

        var gray = Copy(image, image.Width, image.Height, data);
        gray.Channels = 1;
        gray.BitsPerPixel = 8;
        gray.PixelFormat = VisionImagePixelFormat.Gray8;
        return gray;
    }

    private static CapturedImage Copy(CapturedImage source, int width, int height, byte[] data) => new()
    {
        Width = width,
        Height = height,
        Channels = source.Channels,
        BitsPerPixel = source.BitsPerPixel,
        PixelFormat = source.PixelFormat,
        Data = data,
        SourcePath = source.SourcePath,
        Timestamp = source.Timestamp,
        CameraId = source.CameraId,
        FrameNumber = source.FrameNumber
    };
}
