// Stand-in for the host's camera devices: each camera reads the image files of one folder in name order.
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace SDM.Host;

public sealed class FolderVisionSystem : IVisionSystem
{
    public FolderVisionSystem(IReadOnlyDictionary<string, string> cameraFolders, IImageCodec? imageCodec)
    {
        Cameras = cameraFolders.Select(pair => (ICamera)new FolderCamera(pair.Key, pair.Value, imageCodec)).ToArray();
    }

    public IReadOnlyList<ICamera> Cameras { get; }

    public ICamera? GetCamera(string id) => Cameras.FirstOrDefault(camera => string.Equals(camera.Id, id, StringComparison.OrdinalIgnoreCase));
}

public sealed class FolderCamera(string id, string folder, IImageCodec? imageCodec) : ICamera
{
    private static readonly string[] ImageExtensions = [".bmp", ".png", ".jpg", ".jpeg", ".tif", ".tiff"];
    private long _frameNumber;

    public string Id { get; } = id;
    public string SerialNo => Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
    public bool IsConnected { get; private set; }
    public double Exposure { get; private set; }
    public double Gain { get; private set; }

    public Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        IsConnected = Directory.Exists(folder);
        return Task.FromResult(IsConnected);
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        IsConnected = false;
        return Task.CompletedTask;
    }

    public async Task<CapturedImage?> CaptureAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConnected) throw new InvalidOperationException($"相机 {Id} 未连接。");
        var codec = imageCodec ?? throw new InvalidOperationException("图像编解码不可用，无法拍照。");
        var files = Directory.EnumerateFiles(folder)
            .Where(file => ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0) return null;
        var image = await codec.LoadAsync(files[_frameNumber % files.Length], cancellationToken);
        image.CameraId = Id;
        image.FrameNumber = ++_frameNumber;
        image.Timestamp = DateTime.Now;
        return image;
    }

    public void SetExposure(double exposure) => Exposure = exposure;

    public void SetGain(double gain) => Gain = gain;
}
