using System.Windows.Media;
using System.Windows.Media.Imaging;
using SDM.UI.Controls;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.ViewModels;

/// <summary>
/// Converts between the vision models and what the workbench screens show and draw.
/// </summary>
internal static class VisionWorkbenchImageHelper
{
    /// <summary>
    /// Rows are taken as tightly packed; Rgba32 has no WPF counterpart and is swapped into Bgra32.
    /// The bitmap is frozen so that it can be handed across threads.
    /// </summary>
    public static BitmapSource ToBitmapSource(CapturedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!image.HasData) throw new ArgumentException("图像没有有效像素数据。", nameof(image));
        var data = image.Data;
        var format = image.PixelFormat switch
        {
            VisionImagePixelFormat.Gray8 => PixelFormats.Gray8,
            VisionImagePixelFormat.Rgb24 => PixelFormats.Rgb24,
            VisionImagePixelFormat.Bgr24 => PixelFormats.Bgr24,
            VisionImagePixelFormat.Bgra32 or VisionImagePixelFormat.Rgba32 => PixelFormats.Bgra32,
            _ => throw new NotSupportedException($"不支持显示的像素格式: {image.PixelFormat}")
        };
        if (image.PixelFormat == VisionImagePixelFormat.Rgba32)
        {
            data = data.ToArray();
            for (var i = 0; i + 3 < data.Length; i += 4) (data[i], data[i + 2]) = (data[i + 2], data[i]);
        }

        var stride = image.Width * (format.BitsPerPixel / 8);
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, format, null, data, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A drawn ROI becomes an axis-aligned rectangle region over the same pixels.
    /// </summary>
    public static VisionRegion ToVisionRegion(RoiRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        return new VisionRegion
        {
            Shape = VisionRegionShape.Rectangle,
            Bounds = new VisionRect(region.X, region.Y, region.Width, region.Height)
        };
    }
}
