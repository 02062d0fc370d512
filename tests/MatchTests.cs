/*
 * Tests the template-matching and pattern-matching nodes against synthetic grayscale images built
 * from seeded random noise. A fixed scene and a patch cut out of it are shared static fixtures.
 * Each test first saves the patch as a PNG and imports it into the template library as "part". It
 * then points a node at an image variable and that template resource, and checks the output port,
 * the typed result data and the variables written under the result prefix.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class MatchTests
{
    /// <summary>
    /// Seed 1 yields the same scene on every run, so the patch position and its match score are
    /// reproducible.
    /// </summary>
    private static readonly CapturedImage Scene = Noise(60, 50, seed: 1);
    /// <summary>
    /// The patch is the 12×10 block of Scene whose top-left corner is (23,17), the corner the match
    /// test expects back.
    /// </summary>
    private static readonly CapturedImage Patch = Cut(Scene, 23, 17, 12, 10);

    private static CapturedImage Noise(int width, int height, int seed)
    {
        var random = new Random(seed);
        // The delegate ignores the coordinates and takes the next value in 0–255 from the seeded
        // generator.
        return TestHost.Gray(width, height, (_, _) => random.Next(256));
    }

    private static CapturedImage Cut(CapturedImage image, int left, int top, int width, int height)
        => TestHost.Gray(width, height, (x, y) => image.Data[(top + y) * image.Width + left + x]);

    private static async Task<TestHost> HostWithTemplateAsync()
    {
        var host = new TestHost();
        // The import step takes a file path, so the patch must be written to disk first.
        await host.Resolve<IImageCodec>().SaveAsync(Patch, host.PathOf("patch.png"));
        await host.Resolve<ITemplateLibrary>().ImportTemplateAsync(host.PathOf("patch.png"), "part");
        return host;
    }

    [Fact]
    public async Task TemplateMatch_finds_the_imported_patch_at_its_top_left()
    {
        using var host = await HostWithTemplateAsync();
        host.Put("scene", Scene);
        // A noise image with another seed contains no copy of the patch, which drives the
        // not-found branch.
        host.Put("other", Noise(60, 50, seed: 2));
        var node = host.Resolve<TemplateMatchNode>();
        node.InputImage = TestHost.Var("scene");
        node.Template = new ResourceValue("VisionTemplate", "part");
        node.ResultVariable = TestHost.Var("m");

        var found = await node.ExecuteAsync(host.Context);
        // The same node runs again with only its input image changed.
        node.InputImage = TestHost.Var("other");
        var missing = await node.ExecuteAsync(host.Context);

        Assert.Equal("Found", found.Port);
        var best = Assert.IsType<MatchResult>(found.Data);
        Assert.Equal((23d, 17d), (best.X, best.Y));
        Assert.True(best.Score > 0.99);
        Assert.Equal("NotFound", missing.Port);
        // The NotFound path still writes the m_Found variable, set to false.
        Assert.False(host.Context.GetVariable<bool>("m_Found"));
    }

    [Fact]
    public async Task PatternMatch_returns_every_hit_best_first()
    {
        using var host = await HostWithTemplateAsync();
        var random = new Random(3);
        // Places a copy of the patch perturbed by up to ±40 at (5,4) and an exact copy at (50,12)
        // on a flat 128 background. The index (y-4)*12+x-5 uses the patch width of 12.
        var scene = TestHost.Gray(80, 30, (x, y) =>
            x is >= 5 and < 17 && y is >= 4 and < 14 ? Patch.Data[(y - 4) * 12 + x - 5] + random.Next(-40, 40)
            : x is >= 50 and < 62 && y is >= 12 and < 22 ? Patch.Data[(y - 12) * 12 + x - 50]
            : 128);
        host.Put("scene", scene);
        var node = host.Resolve<PatternMatchNode>();
        node.InputImage = TestHost.Var("scene");
        node.Model = new ResourceValue("VisionTemplate", "part");
        node.MaxCount = 5;
        node.ResultVariable = TestHost.Var("hits");

        var result = await node.ExecuteAsync(host.Context);

        Assert.Equal("Found", result.Port);
        var hits = Assert.IsType<List<MatchResult>>(result.Data);
        // The exact copy scores higher than the perturbed one, so it must come first.
        Assert.Equal([(50d, 12d), (5d, 4d)], hits.Select(hit => (hit.X, hit.Y)));
        Assert.True(hits[0].Score > hits[1].Score);
        Assert.Equal(2, host.Context.GetVariable<int>("hits_Count"));
    }
}
