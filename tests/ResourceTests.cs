/*
 * Tests the calibration store, the template library, the resource providers and resolvers, and the
 * camera options provider, all backed by TestHost's storage services. Stores and libraries are
 * exercised by saving or importing, then listing, loading or deleting. A fresh instance is then
 * built over the same services to confirm that state persisted. Name lookups ignore case and
 * reject names that match more than one entry.
 */
using Plugin.FlowNodes.Vision.Providers;
using Plugin.FlowNodes.Vision.Services;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Flow.Abstractions.Metadata;
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.Calibration;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class ResourceTests
{
    private static VisionCalibrationRecord Calibration(string name, string camera) => new()
    {
        Info = new VisionCalibrationInfo { Name = name, CameraKey = camera },
        NPointResult = NPointCalibration.Calibrate4Point([(0, 0), (1, 0), (0, 1), (1, 1)], [(0, 0), (2, 0), (0, 2), (2, 2)])
    };

    private static async Task<string> PatchAsync(TestHost host)
    {
        var path = host.PathOf("patch.png");
        // A 6×6 gradient of x*40+y, so every pixel value differs.
        await host.Resolve<IImageCodec>().SaveAsync(TestHost.Gray(6, 6, (x, y) => x * 40 + y), path);
        return path;
    }

    [Fact]
    public void CalibrationStore_saves_lists_loads_deletes_and_reloads()
    {
        using var host = new TestHost();
        var store = host.Resolve<ICalibrationStore>();
        var first = Calibration("A", "Cam1");
        store.SaveCalibration(first);
        store.SaveCalibration(Calibration("B", "Cam2"));
        store.SaveCalibration(Calibration("C", "Cam1"));

        // The filter "cam1" matches both Cam1 calibrations despite the difference in case.
        Assert.Equal(["A", "C"], store.ListCalibrations("cam1").Select(info => info.Name));
        Assert.Equal(2, store.LoadCalibration(first.Info.Id)!.NPointResult!.ScaleX, 9);
        Assert.True(store.DeleteCalibration(first.Info.Id));
        // Once the record is gone, a second delete returns false.
        Assert.False(store.DeleteCalibration(first.Info.Id));

        // A new store over the same services sees only what survived the delete.
        var reloaded = new VisionCalibrationStore(host.Resolve<IJsonStore>(), host.Resolve<IStoragePathService>(), host.Resolve<IFileStorageService>());
        Assert.Equal(["B", "C"], reloaded.ListCalibrations().Select(info => info.Name));
        Assert.Equal(new VisionPoint(2, 4), reloaded.RequireNPointCalibration("b").PixelToWorld(new VisionPoint(1, 2)));
    }

    [Fact]
    public async Task TemplateLibrary_imports_lists_deletes_and_reloads()
    {
        using var host = new TestHost();
        var library = host.Resolve<ITemplateLibrary>();
        // The name " gear " is stored trimmed as "gear", together with camera key Cam1.
        var kept = await library.ImportTemplateAsync(await PatchAsync(host), " gear ", "Cam1");
        // An empty name makes the library take the name "patch" from the file.
        var dropped = await library.ImportTemplateAsync(host.PathOf("patch.png"), "");

        Assert.Equal(["gear", "patch"], library.ListTemplates().Select(info => info.Name));
        Assert.True(File.Exists(kept.TemplatePath));
        Assert.True(library.DeleteTemplate(dropped.Id));
        // Deleting a template also removes the directory that held its image.
        Assert.False(Directory.Exists(Path.GetDirectoryName(dropped.TemplatePath)));

        var reloaded = new VisionTemplateLibrary(host.Resolve<IJsonStore>(), host.Resolve<IStoragePathService>(), host.Resolve<IFileStorageService>(), host.Resolve<IImageCodec>(), host.Resolve<ITemplateMatcher>());
        var info = Assert.Single(reloaded.ListTemplates());
        // The reloaded entry keeps its id, camera key and stored image path.
        Assert.Equal((kept.Id, "Cam1", kept.TemplatePath), (info.Id, info.CameraKey, info.TemplatePath));
    }

    [Fact]
    public async Task Duplicate_names_are_refused_on_lookup()
    {
        using var host = new TestHost();
        var store = host.Resolve<ICalibrationStore>();
        store.SaveCalibration(Calibration("Same", "Cam1"));
        // "Same" and "same" differ only in case, so looking either one up is ambiguous.
        store.SaveCalibration(Calibration("same", "Cam2"));
        var library = host.Resolve<ITemplateLibrary>();
        await library.ImportTemplateAsync(await PatchAsync(host), "part");
        await library.ImportTemplateAsync(host.PathOf("patch.png"), "PART");

        Assert.Contains("名称重复", Assert.Throws<InvalidOperationException>(() => store.RequireNPointCalibration("same")).Message);
        // Matching by an ambiguous template name fails the same way before any matching is done.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => library.MatchAsync("part", TestHost.Gray(8, 8, (x, _) => x), new(), new()));
        Assert.Contains("名称重复", error.Message);
    }

    [Fact]
    public async Task Resource_providers_list_name_and_check_their_own_kind()
    {
        using var host = new TestHost();
        var calibration = Calibration("Default", "Cam1");
        host.Resolve<ICalibrationStore>().SaveCalibration(calibration);
        var template = await host.Resolve<ITemplateLibrary>().ImportTemplateAsync(await PatchAsync(host), "gear");
        var providers = host.Resolve<IEnumerable<IResourceProvider>>().ToList();
        // Single requires that exactly one provider handles each kind.
        var calibrations = providers.Single(p => p.Handles(ResourceKind.VisionCalibration));
        var templates = providers.Single(p => p.Handles(ResourceKind.VisionTemplate));

        var calibrationRef = Assert.Single(calibrations.List(ResourceKind.VisionCalibration, null));
        var templateRef = Assert.Single(templates.List(ResourceKind.VisionTemplate, null));

        // A calibration's display name joins the camera key and the name with a dot.
        Assert.Equal("Cam1.Default", calibrations.GetDisplayName(calibrationRef));
        Assert.Equal("gear", templates.GetDisplayName(templateRef));
        Assert.True(calibrations.Exists(new ResourceRef(ResourceKind.VisionCalibration, calibration.Info.Id)));
        Assert.Equal(template.Id, templateRef.Id);
        // The calibration provider returns nothing when asked for the template kind.
        Assert.Empty(calibrations.List(ResourceKind.VisionTemplate, null));
        Assert.False(templates.Exists(ResourceRef.VisionTemplate(Guid.NewGuid())));
    }

    [Fact]
    public async Task Resource_resolvers_list_rows_and_resolve_by_name()
    {
        using var host = new TestHost();
        host.Resolve<ICalibrationStore>().SaveCalibration(Calibration("Default", "Cam1"));
        await host.Resolve<ITemplateLibrary>().ImportTemplateAsync(await PatchAsync(host), "gear");
        var calibrations = host.Resolve<CalibrationResourceResolver>();
        var templates = host.Resolve<VisionTemplateResourceResolver>();

        // Expects a row of the name, the name again and the kind "Calibration" for the one stored
        // calibration.
        Assert.Equal(new ResourceRow("Default", "Default", "Calibration"), Assert.Single(calibrations.Rows()));
        Assert.Equal("Cam1", calibrations.Resolve("DEFAULT").CameraKey);
        Assert.Equal("gear", ((VisionTemplateInfo)templates.TryResolveObject("Gear")!).Name);
        Assert.Null(templates.TryResolveObject("missing"));
        Assert.Throws<InvalidOperationException>(() => calibrations.Resolve("missing"));
    }

    [Fact]
    public void CameraOptionsProvider_lists_every_camera()
    {
        using var host = new TestHost(cameras: new() { ["Cam1"] = "a", ["Cam2"] = "b" });
        var provider = host.Resolve<IEnumerable<IParamOptionsProvider>>().Single(p => p.Name == "Camera");

        var options = provider.Provide(new ParamOptionsQuery());

        Assert.Equal(["Cam1", "Cam2"], options.Select(option => option.Value));
        // These test cameras report IsConnected as false.
        Assert.Equal(false, options[0].Metadata["IsConnected"]);
    }
}
