/*
 * Tests that the vision module's registrations resolve from the test host and that its one runtime
 * participant checks the backend when initialised. The first test resolves every type in
 * VisionHost.NodeTypes and counts the providers, resolvers and services. The other two expect
 * InitializeAsync to throw InvalidOperationException: naming IImageCodec when only the Halcon
 * plug-in id is given, and naming the extra class once a second IImagePreprocessor joins the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.FlowNodes.Vision.Example;
using Plugin.FlowNodes.Vision.Providers;
using Plugin.FlowNodes.Vision.Services;
using SDM.Core.Resources;
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class HostTests
{
    [Fact]
    public void Module_registers_every_node_and_service()
    {
        using var host = new TestHost();

        foreach (var type in VisionHost.NodeTypes.Values)
            Assert.IsType(type, host.Container.Resolve(type));
        Assert.Equal(39, VisionHost.NodeTypes.Count);
        Assert.Equal(2, host.Resolve<IEnumerable<IResourceProvider>>().Count());
        // Order() sorts the ids, so the check holds whatever order the resolvers were registered
        // in.
        Assert.Equal(["Calibration", "VisionTemplate"], host.Resolve<IEnumerable<IResourceResolver>>().Select(r => r.ResourceId).Order());
        Assert.IsType<VisionCalibrationStore>(host.Resolve<ICalibrationStore>());
        Assert.IsType<VisionTemplateLibrary>(host.Resolve<ITemplateLibrary>());
        // Two resolutions giving the same instance show the display service is shared, not created
        // per request.
        Assert.Same(host.Resolve<VisionDisplayService>(), host.Resolve<VisionDisplayService>());
        Assert.IsType<CameraOptionsProvider>(Assert.Single(host.Resolve<IEnumerable<IParamOptionsProvider>>()));
        Assert.Single(host.Resolve<IEnumerable<ISdmRuntimeParticipant>>());
    }

    [Fact]
    public async Task Participant_without_backend_names_the_missing_capability()
    {
        using var host = new TestHost(plugins: ["Plugin.Vision.Algorithm.Halcon"]);
        var participant = Assert.Single(host.Resolve<IEnumerable<ISdmRuntimeParticipant>>());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => participant.InitializeAsync(CancellationToken.None));

        Assert.Contains(nameof(IImageCodec), error.Message);
        // The participant is still expected to declare itself Optional even though its
        // initialisation throws.
        Assert.Equal(RuntimeCriticality.Optional, participant.Descriptor.Criticality);
    }

    [Fact]
    public async Task Participant_accepts_one_backend_and_refuses_two_implementations()
    {
        using var host = new TestHost();
        // With the default plug-ins initialisation must succeed; this is the baseline the second
        // implementation is then checked against.
        await Assert.Single(host.Resolve<IEnumerable<ISdmRuntimeParticipant>>()).InitializeAsync(CancellationToken.None);

        host.Container.Populate(new ServiceCollection().AddSingleton<IImagePreprocessor, SecondPreprocessor>());
        // The participant is resolved again after Populate, and the throw that follows shows it
        // detects the added preprocessor.
        var participant = Assert.Single(host.Resolve<IEnumerable<ISdmRuntimeParticipant>>());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => participant.InitializeAsync(CancellationToken.None));

        Assert.Contains(typeof(SecondPreprocessor).FullName!, error.Message);
    }

    /// <summary>A second implementation of a capability, as a second backend would register.</summary>
    private sealed class SecondPreprocessor : IImagePreprocessor
    {
        /// <summary>
        /// Each member hands back its input unchanged; only the fact that the class is registered
        /// matters to the test.
        /// </summary>
        public CapturedImage ConvertPixelFormat(CapturedImage image, VisionImagePixelFormat pixelFormat) => image;
        public CapturedImage Blur(CapturedImage image, double radius) => image;
        public CapturedImage Crop(CapturedImage image, VisionRegion region) => image;
        public CapturedImage Threshold(CapturedImage image, int threshold, int maxValue) => image;
    }
}
