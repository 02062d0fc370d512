// Stand-in for the host SDK's SDM.Core.Abstractions and SDM.Core.Resources.
namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IJsonStore
    {
        T? ReadOrDefault<T>(string path) where T : class;
        void WriteAtomic<T>(string path, T value);
    }

    public interface IStoragePathService
    {
        string GetDataPath(params string[] parts);
    }

    public interface IFileStorageService
    {
        void EnsureDirectory(string path);
        void SafeDeleteDirectory(string path);
    }

    public interface IFileDialogService
    {
        string[]? ShowOpenFileDialog(string title, string filter, string? initialDirectory = null, bool multiSelect = false);
        string? ShowSaveFileDialog(string title, string filter, string? defaultFileName = null, string? initialDirectory = null);
    }
}

namespace SDM.Core.Resources
{
    public enum ResourceKind
    {
        VisionCalibration,
        VisionTemplate
    }

    public readonly record struct ResourceScope(string Name);

    public readonly record struct ResourceRef(ResourceKind Kind, Guid Id)
    {
        public static ResourceRef VisionTemplate(Guid id) => new(ResourceKind.VisionTemplate, id);

        public override string ToString() => $"{Kind}:{Id:N}";
    }

    public sealed record ResourceRow(string Path, string DisplayName, string ResourceId);

    public interface IResourceProvider
    {
        bool Handles(ResourceKind kind);
        IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope);
        string GetDisplayName(in ResourceRef r);
        bool Exists(in ResourceRef r);
    }

    public interface IResourceResolver
    {
        Type ResourceType { get; }
        string ResourceId { get; }
        IEnumerable<ResourceRow> Rows();
        object? TryResolveObject(string path);
    }

    public interface IResourceResolver<T> : IResourceResolver
    {
        T Resolve(string path);
        bool TryResolve(string path, out T value);
    }
}
