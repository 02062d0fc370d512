// Stand-in for the host SDK's SDM.Plugin.SDK and SDM.Plugin.SDK.Registration.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Required,
        Optional
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> DependsOn);

    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }

    public sealed record PluginMetadata(string Id);

    public sealed record PluginCatalogItem(PluginMetadata Metadata, bool IsEffectiveEnabled);

    public interface IPluginCatalog
    {
        IReadOnlyList<PluginCatalogItem> Items { get; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SingletonAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : SingletonAttribute;

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Registers TService as the same singleton instance that TImplementation resolves to.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}
