// Stand-in for the backend's IImageCodec, on SixLabors.ImageSharp 2.1.13.
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class ImageCodec : IImageCodec
{
    /// <summary>8-bit sources whose pixels are all gray load as Gray8, all others as Bgr24; BitsPerPixel is the bit depth of a channel, 8.</summary>
    public async Task<CapturedImage> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var info = await Image.IdentifyAsync(path, cancellationToken)
            ?? throw new NotSupportedException($"无法识别的图像文件: {path}");
        using var image = await Image.LoadAsync<Rgb24>(path, cancellationToken);
        var pixels = new Rgb24[image.Width * image.Height];
        image.CopyPixelDataTo(pixels);
        var gray = info.PixelType.BitsPerPixel == 8 && pixels.All(p => p.R == p.G && p.G == p.B);
        var channels = gray ? 1 : 3;
        var data = new byte[pixels.Length * channels];
        for (var i = 0; i < pixels.Length; i++)
        {
            if (gray)
            {
                data[i] = pixels[i].R;
                continue;
            }

            data[i * 3] = pixels[i].B;
            data[i * 3 + 1] = pixels[i].G;
            data[i * 3 + 2] = pixels[i].R;
        }

        return new CapturedImage
        {
            Width = image.Width,
            Height = image.Height,
            Channels = channels,
            BitsPerPixel = 8,
            PixelFormat = gray ? VisionImagePixelFormat.Gray8 : VisionImagePixelFormat.Bgr24,
            Data = data,
            SourcePath = Path.GetFullPath(path),
            Timestamp = DateTime.Now
        };
    }

    /// <summary>Unknown picks the encoder by the file's extension.</summary>
    public async Task SaveAsync(CapturedImage image, string path, VisionImageFileFormat format = VisionImageFileFormat.Unknown, CancellationToken cancellationToken = default)
    {
        if (!image.HasData) throw new ArgumentException("图像没有有效像素数据。", nameof(image));
        using var output = image.PixelFormat switch
        {
            VisionImagePixelFormat.Gray8 => (Image)Image.LoadPixelData<L8>(image.Data, image.Width, image.Height),
            VisionImagePixelFormat.Rgb24 => Image.LoadPixelData<Rgb24>(image.Data, image.Width, image.Height),
            VisionImagePixelFormat.Bgr24 => Image.LoadPixelData<Bgr24>(image.Data, image.Width, image.Height),
            VisionImagePixelFormat.Rgba32 => Image.LoadPixelData<Rgba32>(image.Data, image.Width, image.Height),
            VisionImagePixelFormat.Bgra32 => Image.LoadPixelData<Bgra32>(image.Data, image.Width, image.Height),
            _ => throw new NotSupportedException($"不支持保存的像素格式: {image.PixelFormat}")
        };
        IImageEncoder? encoder = format switch
        {
            VisionImageFileFormat.Bmp => new BmpEncoder(),
            VisionImageFileFormat.Jpg => new JpegEncoder(),
            VisionImageFileFormat.Png => new PngEncoder(),
            VisionImageFileFormat.Tiff => new TiffEncoder(),
            _ => null
        };
        if (encoder is null)
            await output.SaveAsync(path, cancellationToken);
        else
            await output.SaveAsync(path, encoder, cancellationToken);
    }
}
