/*
 * Exposes templates from an ITemplateLibrary to the resource system as VisionTemplate references,
 * and is registered as a singleton IResourceProvider. Listing, naming and existence checks each
 * query the library again on every call. A reference of any other kind gets an empty list, its own
 * ToString text, or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDM.Core.Resources;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Providers;

[Singleton<IResourceProvider>]
public sealed class VisionTemplateResourceProvider : IResourceProvider
{
    private readonly ITemplateLibrary _templateLibrary;

    public VisionTemplateResourceProvider(ITemplateLibrary templateLibrary)
    {
        _templateLibrary = templateLibrary ?? throw new ArgumentNullException(nameof(templateLibrary));
    }

    public bool Handles(ResourceKind kind)
        => kind == ResourceKind.VisionTemplate;

    public IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope)
    {
        if (!Handles(kind))
        {
            return [];
        }

        return _templateLibrary.ListTemplates()
            .Select(template => ResourceRef.VisionTemplate(template.Id))
            .ToArray();
    }

    public string GetDisplayName(in ResourceRef r)
    {
        if (!Handles(r.Kind))
        {
            return r.ToString();
        }

        // The null-conditional covers a template that is not found; that case and a blank name
        // both fall back to the reference's own text.
        var name = _templateLibrary.GetTemplate(r.Id)?.Name;
        return string.IsNullOrWhiteSpace(name)
            ? r.ToString()
            : name;
    }

    public bool Exists(in ResourceRef r)
        => Handles(r.Kind) && _templateLibrary.GetTemplate(r.Id) is not null;

    string IResourceProvider.GetDisplayName(in ResourceRef r) => GetDisplayName(r);

    bool IResourceProvider.Exists(in ResourceRef r) => Exists(r);
}
