/*
 * Acts as a runtime participant that checks, at initialization, the capability services supplied
 * by the enabled vision backend. Image codec, preprocessor and template matcher must each have
 * exactly one implementation type. Geometry measurement may have none but never several. The
 * container injects the four sequences, and they are only enumerated inside InitializeAsync; the
 * start, ready and stop phases do nothing.
 */
using SDM.Plugin.SDK;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision;

/// <summary>
/// 视觉节点运行时参与者，负责在初始化时验证所选视觉算法后端提供的能力实现是否唯一。
/// </summary>
internal sealed class VisionNodesRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly IEnumerable<IImageCodec> imageCodecs;
    private readonly IEnumerable<IImagePreprocessor> imagePreprocessors;
    private readonly IEnumerable<ITemplateMatcher> templateMatchers;
    private readonly IEnumerable<IGeometryMeasurement> geometryMeasurements;

    /// <summary>
    /// 初始化视觉流程节点运行时参与者的新实例。
    /// </summary>
    public VisionNodesRuntimeParticipant(
        IEnumerable<IImageCodec> imageCodecs,
        IEnumerable<IImagePreprocessor> imagePreprocessors,
        IEnumerable<ITemplateMatcher> templateMatchers,
        IEnumerable<IGeometryMeasurement> geometryMeasurements)
    {
        this.imageCodecs = imageCodecs;
        this.imagePreprocessors = imagePreprocessors;
        this.templateMatchers = templateMatchers;
        this.geometryMeasurements = geometryMeasurements;
        // The descriptor names this participant, marks it optional and lists the platform flow
        // plugin as the one it depends on.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.FlowNodes.Vision",
            "视觉流程节点",
            RuntimeCriticality.Optional,
            ["Plugin.Platform.Flow"]);
    }

    /// <inheritdoc />
    public RuntimeParticipantDescriptor Descriptor { get; }

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken ct)
    {
        // Cancellation is checked once, before the checks. The checks run synchronously and the
        // first failing one throws, so later capabilities are not examined.
        ct.ThrowIfCancellationRequested();
        EnsureSingleImplementation(imageCodecs);
        EnsureSingleImplementation(imagePreprocessors);
        EnsureSingleImplementation(templateMatchers);
        EnsureSingleImplementation(geometryMeasurements, required: false);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// 确保指定视觉能力最多只有一个后端实现；必需能力还须至少有一个实现。
    /// </summary>
    private static void EnsureSingleImplementation<TService>(
        IEnumerable<TService> services,
        bool required = true)
        where TService : class
    {
        // Duplicates are collapsed by runtime type, so two instances of the same class count as
        // one implementation. Two different classes, such as one from each backend, give a length
        // of 2 and throw below.
        var implementationTypes = services.Select(service => service.GetType()).Distinct().ToArray();
        if (implementationTypes.Length == 0 && required)
        {
            throw new InvalidOperationException($"所选视觉算法后端未提供必要能力 {typeof(TService).Name}。");
        }

        if (implementationTypes.Length > 1)
        {
            throw new InvalidOperationException(
                $"视觉算法能力 {typeof(TService).Name} 同时存在多个实现: " +
                $"{string.Join(", ", implementationTypes.Select(type => type.FullName))}。" +
                "每台设备只能启用一个视觉算法后端。");
        }
    }
}
