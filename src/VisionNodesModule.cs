/*
 * Registers the vision flow plugin's services with the Prism container. RegisterTypes first fills
 * a ServiceCollection with the node types, resource resolvers and providers, calibration and
 * template stores, display service and view models, then adds the runtime participant and copies
 * the whole collection into Prism. Last, it checks that exactly one vision algorithm backend
 * plugin is enabled before registering the three navigable views. Nodes and view models are
 * transient; resolvers, providers, stores and the participant are singletons. OnInitialized does
 * nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.FlowNodes.Vision.Nodes;
using Plugin.FlowNodes.Vision.Providers;
using Plugin.FlowNodes.Vision.Services;
using Plugin.FlowNodes.Vision.ViewModels;
using Plugin.FlowNodes.Vision.Views;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Resources;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision;

/// <summary>
/// 视觉流程节点插件模块，负责将各类视觉操作节点及其依赖的后端实现注册到依赖注入容器中。
/// </summary>
[AutoRegister]
public class VisionNodesModule : IModule
{
    /// <inheritdoc />
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations are collected in a standalone ServiceCollection so the Microsoft DI
        // extension methods can be used. Nothing here reaches the container until Populate runs
        // further down.
        var services = new ServiceCollection();

        // 注册所有视觉流程节点
        services.AddTransient<BarcodeReadNode>();
        // Each node is transient, so every resolve yields a fresh instance and nodes share no
        // state through the container.
        services.AddTransient<BlobAnalysisNode>();
        services.AddTransient<BuildLineNode>();
        services.AddTransient<CalculateOffsetNode>();
        services.AddTransient<CameraCaptureNode>();
        services.AddTransient<CameraConnectNode>();
        services.AddTransient<CaptureImageNode>();
        services.AddTransient<CoordinateTransformNode>();
        services.AddTransient<CreatePointsNode>();
        services.AddTransient<CreateRoiNode>();
        services.AddTransient<DisplayImageNode>();
        services.AddTransient<DistancePLNode>();
        services.AddTransient<DistancePPNode>();
        services.AddTransient<DrawGraphicsNode>();
        services.AddTransient<EdgeDetectNode>();
        services.AddTransient<FindCircleNode>();
        services.AddTransient<FindEdgeNode>();
        services.AddTransient<FitCircleNode>();
        services.AddTransient<FitLineNode>();
        services.AddTransient<ImageArithmeticNode>();
        services.AddTransient<ImageConvertNode>();
        services.AddTransient<ImageFilterNode>();
        services.AddTransient<ImageInvertNode>();
        services.AddTransient<ImageNormalizeNode>();
        services.AddTransient<ImageRoiNode>();
        services.AddTransient<ImageThresholdNode>();
        services.AddTransient<LinesDistanceNode>();
        services.AddTransient<LoadImageNode>();
        services.AddTransient<MeasureAngleNode>();
        services.AddTransient<MeasureCircleNode>();
        services.AddTransient<MeasureDistanceNode>();
        services.AddTransient<MeasureLineNode>();
        services.AddTransient<MeasureRectNode>();
        services.AddTransient<MorphologyNode>();
        services.AddTransient<NPointCalibrationNode>();
        services.AddTransient<PatternMatchNode>();
        services.AddTransient<RotateNewPointNode>();
        services.AddTransient<SaveImageNode>();
        services.AddTransient<TemplateMatchNode>();

        // 注册资源解析器和选项提供器
        services.AddSingleton<CalibrationResourceResolver>();
        // Each concrete singleton is followed by an AddSingletonAlias call that pairs an interface
        // with it. IResourceResolver and IResourceProvider are each paired with two types, so the
        // calibration and template implementations sit under the same interface.
        services.AddSingletonAlias<IResourceResolver, CalibrationResourceResolver>();
        services.AddSingleton<CameraOptionsProvider>();
        services.AddSingletonAlias<IParamOptionsProvider, CameraOptionsProvider>();
        services.AddSingleton<VisionTemplateResourceResolver>();
        services.AddSingletonAlias<IResourceResolver, VisionTemplateResourceResolver>();
        services.AddSingleton<CalibrationResourceProvider>();
        services.AddSingletonAlias<IResourceProvider, CalibrationResourceProvider>();
        services.AddSingleton<VisionTemplateResourceProvider>();
        services.AddSingletonAlias<IResourceProvider, VisionTemplateResourceProvider>();

        // 注册服务层
        services.AddSingleton<VisionCalibrationStore>();
        services.AddSingletonAlias<ICalibrationStore, VisionCalibrationStore>();
        // VisionDisplayService is registered only by its concrete type and has no interface alias.
        services.AddSingleton<VisionDisplayService>();
        services.AddSingleton<VisionTemplateLibrary>();
        services.AddSingletonAlias<ITemplateLibrary, VisionTemplateLibrary>();
        // The three view models are transient so each resolve gets its own instance.
        // ConfigurePrism pairs these same types with their views.
        services.AddTransient<CalibrationWorkbenchViewModel>();
        services.AddTransient<TemplateEditorViewModel>();
        services.AddTransient<VisionDisplayViewModel>();

        // The manual registrations go into the same collection before Populate, so the runtime
        // participant is merged along with everything else.
        ConfigureManual(services);

        // 将 ServiceCollection 合并到 Prism 容器中
        ((IContainerExtension)containerRegistry).Populate(services);

        // This runs after Populate, so the backend check happens once all services are in the
        // container. If the check throws, the services are already merged but no view has been
        // registered for navigation.
        ConfigurePrism(containerRegistry);
    }

    /// <summary>
    /// 手动注册需要额外逻辑的插件服务（如运行时参与者）。
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<VisionNodesRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, VisionNodesRuntimeParticipant>();
    }

    /// <summary>
    /// 配置 Prism 相关的导航注册等非 DI 功能。
    /// </summary>
    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        // The registry is cast to IContainerProvider to resolve the plugin catalog while
        // registration is still running, so the host must have registered the catalog already. The
        // cast throws InvalidCastException if the registry does not also implement that interface.
        var catalog = ((IContainerProvider)containerRegistry).Resolve<IPluginCatalog>();
        // 查询已启用的视觉算法后端插件（即“实现型”插件）
        var enabledImplementations = catalog.Items
            .Where(item =>
                item.IsEffectiveEnabled &&
                item.Metadata.Id is "Plugin.Vision.Algorithm.OpenCv" or
                "Plugin.Vision.Algorithm.Halcon")
            .Select(item => item.Metadata.Id)
            .ToArray();
        // 当前机制要求视觉算法在同一 Upper 中唯一实现，避免依赖注入歧义
        if (enabledImplementations.Length != 1)
        {
            // Only entries with IsEffectiveEnabled set and one of the two backend ids count. For
            // example, with both enabled the array holds two ids and the message lists them; with
            // neither enabled it is empty and the message says none.
            throw new InvalidOperationException(
                $"视觉流程节点要求在 Plugins.json 中明确启用且仅启用一个视觉算法后端（OpenCV 或 Halcon）。" +
                $"当前启用：{(enabledImplementations.Length == 0 ? "无" : string.Join(", ", enabledImplementations))}。");
        }

        // 注册视图导航（双向绑定 ViewModel 与 View）
        containerRegistry.RegisterForNavigation<VisionDisplayView, VisionDisplayViewModel>("Vision.Display");
        // Each view is keyed by a fixed navigation name and paired with its view model type, and
        // these names are what navigation requests must use.
        containerRegistry.RegisterForNavigation<CalibrationWorkbenchView, CalibrationWorkbenchViewModel>("Vision.Calibration");
        containerRegistry.RegisterForNavigation<TemplateEditorView, TemplateEditorViewModel>("Vision.TemplateEditor");
    }

    /// <inheritdoc />
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // 不需要额外初始化
    }
}
