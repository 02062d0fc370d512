// Stand-in for Prism.Ioc and Prism.Modularity: a container over Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView, TViewModel>(string name);
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
        T Resolve<T>();
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        void Populate(IServiceCollection services);
    }

    public sealed class ServiceCollectionContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private readonly Dictionary<string, (Type View, Type ViewModel)> _navigation = new();
        private ServiceProvider? _provider;

        /// <summary>Each navigation key with its view and view-model types.</summary>
        public IReadOnlyDictionary<string, (Type View, Type ViewModel)> Navigation => _navigation;

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services) _services.Add(descriptor);
            _provider = null;
        }

        public object Resolve(Type type) => (_provider ??= _services.BuildServiceProvider()).GetRequiredService(type);

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public void RegisterForNavigation<TView, TViewModel>(string name) => _navigation[name] = (typeof(TView), typeof(TViewModel));
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }
}
