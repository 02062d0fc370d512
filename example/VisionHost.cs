using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Plugin.Vision.Algorithm.OpenCv;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Host;
using SDM.Plugin.SDK;
using SDM.UI.Foundation;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Example;

/// <summary>A flow file: the enabled plug-ins, the data folder, the cameras, the steps to run and how often.</summary>
public sealed class FlowFile
{
    public List<string> Plugins { get; set; } = [];
    public string DataPath { get; set; } = "data";
    public Dictionary<string, string> Cameras { get; set; } = [];
    public List<FlowStep> Steps { get; set; } = [];
    /// <summary>How many times the steps run, one after another, in one flow context.</summary>
    public int Runs { get; set; } = 1;
}

public sealed class FlowStep
{
    public string Node { get; set; } = string.Empty;
    public Dictionary<string, JToken> Params { get; set; } = [];
}

/// <summary>Does what the host does for the plug-in: services, module registration, participants, node runs.</summary>
public static class VisionHost
{
    public static ServiceCollectionContainer Build(FlowFile flow, string baseDirectory, TextWriter output)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILogService, ConsoleLogService>();
        services.AddSingleton<IJsonStore, JsonStore>();
        services.AddSingleton<IStoragePathService>(new StoragePathService(Path.Combine(baseDirectory, flow.DataPath)));
        services.AddSingleton<IFileStorageService, FileStorageService>();
        services.AddSingleton<IFileDialogService, FileDialogService>();
        services.AddSingleton<IPluginCatalog>(new PluginCatalog(flow.Plugins));
        if (flow.Plugins.Contains(VisionBackendRegistration.PluginId)) services.AddVisionBackend();
        var cameraFolders = flow.Cameras.ToDictionary(pair => pair.Key, pair => Path.Combine(baseDirectory, pair.Value));
        services.AddSingleton<IVisionSystem>(provider => new FolderVisionSystem(cameraFolders, provider.GetService<IImageCodec>()));

        var container = new ServiceCollectionContainer();
        container.Populate(services);
        try
        {
            new VisionNodesModule().RegisterTypes(container);
        }
        catch (Exception ex) when (!OperatingSystem.IsWindows() && ex is FileNotFoundException or TypeLoadException)
        {
            output.WriteLine($"WPF 不可用，视图未注册，其余服务已注册: {ex.GetType().Name}");
        }

        return container;
    }

    /// <summary>Runs InitializeAsync, StartAsync and OnApplicationReadyAsync; an optional participant that fails is left out.</summary>
    public static async Task<IReadOnlyList<ISdmRuntimeParticipant>> StartParticipantsAsync(IContainerProvider container, TextWriter output, CancellationToken ct = default)
    {
        var started = new List<ISdmRuntimeParticipant>();
        foreach (var participant in container.Resolve<IEnumerable<ISdmRuntimeParticipant>>())
        {
            try
            {
                await participant.InitializeAsync(ct);
                await participant.StartAsync(ct);
                started.Add(participant);
            }
            catch (Exception ex) when (participant.Descriptor.Criticality == RuntimeCriticality.Optional)
            {
                output.WriteLine($"可选组件 {participant.Descriptor.Id} 启动失败，已跳过: {ex.Message}");
            }
        }

        foreach (var participant in started) await participant.OnApplicationReadyAsync(ct);
        return started;
    }

    public static IReadOnlyDictionary<string, Type> NodeTypes { get; } = LoadableTypes(typeof(VisionNodesModule).Assembly)
        .Select(type => (Type: type, Node: type.GetCustomAttribute<FlowNodeAttribute>()))
        .Where(item => item.Node is not null)
        .ToDictionary(item => item.Node!.Id, item => item.Type);

    /// <summary>Off Windows the view types cannot load; the rest of the assembly can.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }

    /// <summary>Resolves the node of the step's id and sets its params; a ResourceValue param takes the text as its path.</summary>
    public static FlowNodeBase CreateNode(IContainerProvider container, FlowStep step)
    {
        if (!NodeTypes.TryGetValue(step.Node, out var type)) throw new KeyNotFoundException($"未知节点: {step.Node}");
        var node = (FlowNodeBase)container.Resolve(type);
        foreach (var (name, token) in step.Params)
        {
            var property = type.GetProperty(name) ?? throw new KeyNotFoundException($"节点 {step.Node} 没有参数 {name}");
            var value = property.PropertyType == typeof(ResourceValue)
                ? new ResourceValue(property.GetCustomAttribute<ParamAttribute>()?.Resource ?? string.Empty, token.ToString())
                : token.ToObject(property.PropertyType);
            property.SetValue(node, value);
        }

        return node;
    }
}
