// Stand-in for the host SDK's SDM.Vision.Abstractions: the capabilities a vision backend provides, cameras and stores.
using SDM.Vision.Models;

namespace SDM.Vision.Abstractions;

public interface IImageCodec
{
    Task<CapturedImage> LoadAsync(string path, CancellationToken cancellationToken = default);
    Task SaveAsync(CapturedImage image, string path, VisionImageFileFormat format = VisionImageFileFormat.Unknown, CancellationToken cancellationToken = default);
}

public interface IImagePreprocessor
{
    CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat);
    CapturedImage Blur(CapturedImage image, double sigma);
    CapturedImage Crop(CapturedImage image, VisionRegion region);
    CapturedImage Threshold(CapturedImage image, int threshold, int maxValue);
}

public interface ITemplateMatcher
{
    Task<TemplateModel> CreateTemplateAsync(CapturedImage templateImage, TemplateCreateOptions options, CancellationToken cancellationToken = default);
}

/// <summary>A template prepared by an ITemplateMatcher.</summary>
public abstract class TemplateModel : IDisposable
{
    public abstract Task<MultiMatchResult> MatchAsync(CapturedImage searchImage, TemplateMatchOptions options, CancellationToken cancellationToken = default);

    public virtual void Dispose()
    {
    }
}

public interface IGeometryMeasurement
{
    DistanceResult MeasureDistance(VisionPoint start, VisionPoint end);
    LineResult FitLine(IReadOnlyList<VisionPoint> points);
}

public interface IImageGeometryDetector
{
    Task<FindEdgeResult> FindEdgeAsync(CapturedImage image, FindEdgeOptions options, CancellationToken cancellationToken = default);
    Task<FindCircleResult> FindCircleAsync(CapturedImage image, FindCircleOptions options, CancellationToken cancellationToken = default);
}

public interface IBarcodeReader
{
    Task<BarcodeReadResult> DecodeAsync(CapturedImage image, BarcodeReadOptions options, CancellationToken cancellationToken = default);
}

public interface ICamera
{
    string Id { get; }
    string SerialNo { get; }
    bool IsConnected { get; }
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<CapturedImage?> CaptureAsync(CancellationToken cancellationToken = default);
    void SetExposure(double exposure);
    void SetGain(double gain);
}

public interface IVisionSystem
{
    IReadOnlyList<ICamera> Cameras { get; }
    ICamera? GetCamera(string id);
}

public interface ICalibrationStore
{
    IReadOnlyList<VisionCalibrationInfo> ListCalibrations(string? cameraKey = null);
    VisionCalibrationInfo? GetCalibration(Guid calibrationId);
    VisionCalibrationRecord? LoadCalibration(Guid calibrationId);
    NPointCalibrationResult RequireNPointCalibration(Guid calibrationId);
    NPointCalibrationResult RequireNPointCalibration(string name);
    void SaveCalibration(VisionCalibrationRecord record);
    bool DeleteCalibration(Guid calibrationId);
}

public interface ITemplateLibrary
{
    IReadOnlyList<VisionTemplateInfo> ListTemplates();
    VisionTemplateInfo? GetTemplate(Guid templateId);
    Task<MultiMatchResult> MatchAsync(string templateName, CapturedImage searchImage, TemplateCreateOptions createOptions, TemplateMatchOptions matchOptions, CancellationToken cancellationToken = default);
    Task<VisionTemplateInfo> ImportTemplateAsync(string sourceFilePath, string name, string? cameraKey = null, CancellationToken cancellationToken = default);
    void SaveTemplate(VisionTemplateInfo template);
    bool DeleteTemplate(Guid templateId);
}
