// Stand-in for the host program's own services: console log, JSON store, storage paths, files, plug-in catalog, flow context.
using Newtonsoft.Json;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK;

namespace SDM.Host;

public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
}

public sealed class JsonStore : IJsonStore
{
    private static readonly JsonSerializerSettings Settings = new() { Formatting = Formatting.Indented };

    public T? ReadOrDefault<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Settings));
        File.Move(temporary, path, overwrite: true);
    }
}

public sealed class StoragePathService(string rootDirectory) : IStoragePathService
{
    public string GetDataPath(params string[] parts) => Path.Combine([Path.GetFullPath(rootDirectory), .. parts]);
}

public sealed class FileStorageService : IFileStorageService
{
    public void EnsureDirectory(string path) => Directory.CreateDirectory(path);

    public void SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>Every plug-in the flow file names counts as installed and enabled.</summary>
public sealed class PluginCatalog(IEnumerable<string> enabledIds) : IPluginCatalog
{
    public IReadOnlyList<PluginCatalogItem> Items { get; } =
        enabledIds.Select(id => new PluginCatalogItem(new PluginMetadata(id), true)).ToArray();
}

public sealed class FlowContext : IFlowContext
{
    private readonly Dictionary<string, object?> _variables = new();

    public IReadOnlyDictionary<string, object?> Variables => _variables;

    public T? GetVariable<T>(string name) => _variables.TryGetValue(name, out var value) && value is T typed ? typed : default;

    public void SetVariable(string name, object? value) => _variables[name] = value;
}
