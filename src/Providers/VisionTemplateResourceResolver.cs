/*
 * Exposes the vision template library as named resources under the VisionTemplate id. Rows lists
 * templates with a non-empty Id, and TryResolve finds a template by case-insensitive name. On a
 * miss, Resolve turns that into an exception and TryResolveObject into null.
 */
using SDM.Core.Resources;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Providers;

[Singleton<IResourceResolver>]
public sealed class VisionTemplateResourceResolver : IResourceResolver<VisionTemplateInfo>
{
    private readonly ITemplateLibrary _templateLibrary;

    public VisionTemplateResourceResolver(ITemplateLibrary templateLibrary)
    {
        _templateLibrary = templateLibrary ?? throw new ArgumentNullException(nameof(templateLibrary));
    }

    public Type ResourceType => typeof(VisionTemplateInfo);

    public string ResourceId => "VisionTemplate";

    public IEnumerable<ResourceRow> Rows()
    {
        return _templateLibrary.ListTemplates()
            .Where(template => template.Id != Guid.Empty)
            .Select(template => new ResourceRow(template.Name, template.Name, "VisionTemplate"));
    }

    public object? TryResolveObject(string path)
    {
        return TryResolve(path, out var value) ? value : null;
    }

    public VisionTemplateInfo Resolve(string path)
    {
        if (TryResolve(path, out var value))
        {
            return value;
        }

        // This is the throwing path; a soft miss is available through TryResolve or
        // TryResolveObject.
        throw new InvalidOperationException($"视觉模板 '{path}' 不存在。");
    }

    public bool TryResolve(string path, out VisionTemplateInfo value)
    {
        // Queries the library afresh on each call and takes the first case-insensitive name match,
        // without the Guid.Empty filter that Rows applies; no match leaves value null and returns
        // false.
        value = _templateLibrary.ListTemplates().FirstOrDefault(template =>
            string.Equals(template.Name, path, StringComparison.OrdinalIgnoreCase))!;
        return value is not null;
    }
}
