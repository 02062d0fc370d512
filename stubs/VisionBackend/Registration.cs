// Stand-in for the backend plug-in's own registration: one implementation per capability.
using Microsoft.Extensions.DependencyInjection;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Algorithm.OpenCv;

public static class VisionBackendRegistration
{
    public const string PluginId = "Plugin.Vision.Algorithm.OpenCv";

    public static IServiceCollection AddVisionBackend(this IServiceCollection services) => services
        .AddSingleton<IImageCodec, ImageCodec>()
        .AddSingleton<IImagePreprocessor, ImagePreprocessor>()
        .AddSingleton<ITemplateMatcher, TemplateMatcher>()
        .AddSingleton<IGeometryMeasurement, GeometryMeasurement>()
        .AddSingleton<IImageGeometryDetector, ImageGeometryDetector>()
        .AddSingleton<IBarcodeReader, ZXingBarcodeReader>();
}
