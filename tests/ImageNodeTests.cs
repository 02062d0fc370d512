using Plugin.FlowNodes.Vision.Nodes;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class ImageNodeTests
{
    private static readonly CapturedImage Step = TestHost.Gray(40, 20, (x, _) => x < 20 ? 10 : 200);

    [Fact]
    public async Task LoadImage_reads_a_file_and_cycles_a_folder_in_name_order()
    {
        using var host = new TestHost();
        var codec = host.Resolve<IImageCodec>();
        Directory.CreateDirectory(host.PathOf("frames"));
        await codec.SaveAsync(TestHost.Gray(4, 3, (_, _) => 1), host.PathOf("frames/b.png"));
        await codec.SaveAsync(TestHost.Gray(5, 3, (_, _) => 2), host.PathOf("frames/a.png"));
        var file = host.Resolve<LoadImageNode>();
        file.ImagePath = host.PathOf("frames/b.png");
        file.ResultVariable = TestHost.Var("img");
        var folder = host.Resolve<LoadImageNode>();
        folder.ImagePath = "${dir}";
        folder.LoadMode = "Directory";
        host.Context.SetVariable("dir", host.PathOf("frames"));

        Assert.True((await file.ExecuteAsync(host.Context)).Success);
        var widths = new List<int>();
        for (var i = 0; i < 3; i++) widths.Add(((CapturedImage)(await folder.ExecuteAsync(host.Context)).Data!).Width);

        Assert.Equal(4, host.Context.GetVariable<int>("img_Width"));
        Assert.Equal(VisionImagePixelFormat.Gray8, host.Context.GetVariable<CapturedImage>("img")!.PixelFormat);
        Assert.Equal([5, 4, 5], widths);
    }

    [Fact]
    public async Task SaveImage_writes_png_that_loads_back_and_bmp_and_jpg()
    {
        using var host = new TestHost();
        host.Put("img", Step);
        foreach (var format in new[] { "PNG", "BMP", "JPG" })
        {
            var node = host.Resolve<SaveImageNode>();
            node.ImageVariable = TestHost.Var("img");
            node.SavePath = host.PathOf($"out/step.{format.ToLowerInvariant()}");
            node.Format = format;
            Assert.True((await node.ExecuteAsync(host.Context)).Success);
            var loaded = await host.Resolve<IImageCodec>().LoadAsync(node.SavePath);
            Assert.Equal((40, 20), (loaded.Width, loaded.Height));
            if (format == "PNG") Assert.Equal(Step.Data, loaded.Data);
        }
    }

    [Fact]
    public async Task ImageConvert_turns_color_into_gray()
    {
        using var host = new TestHost();
        host.Put("bgr", new CapturedImage { Width = 1, Height = 1, Channels = 3, BitsPerPixel = 24, PixelFormat = VisionImagePixelFormat.Bgr24, Data = [0, 0, 255] });
        var node = host.Resolve<ImageConvertNode>();
        node.InputImage = TestHost.Var("bgr");
        node.OutputImage = TestHost.Var("gray");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        Assert.Equal([76], host.Context.GetVariable<CapturedImage>("gray")!.Data);
    }

    [Fact]
    public async Task ImageFilter_softens_a_hard_step()
    {
        using var host = new TestHost();
        host.Put("img", Step);
        var node = host.Resolve<ImageFilterNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("soft");
        node.KernelSize = 5;

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        var row = host.Context.GetVariable<CapturedImage>("soft")!.Data.Take(40).ToArray();
        Assert.InRange(row[19], 11, 199);
        Assert.InRange(row[20], 11, 199);
        Assert.Equal(10, row[0]);
    }

    [Fact]
    public async Task ImageRoi_crops_the_rectangle()
    {
        using var host = new TestHost();
        host.Put("img", TestHost.Gray(10, 10, (x, y) => y * 10 + x));
        var node = host.Resolve<ImageRoiNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("roi");
        (node.X, node.Y, node.Width, node.Height) = (2, 3, 4, 2);

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        var roi = host.Context.GetVariable<CapturedImage>("roi")!;
        Assert.Equal((4, 2), (roi.Width, roi.Height));
        Assert.Equal([32, 33, 34, 35, 42, 43, 44, 45], roi.Data);
    }

    [Fact]
    public async Task ImageThreshold_splits_pixels_at_the_threshold()
    {
        using var host = new TestHost();
        host.Put("img", TestHost.Gray(3, 1, (x, _) => 127 + x));
        var node = host.Resolve<ImageThresholdNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("bin");
        node.ThresholdValue = 128;
        node.MaxValue = 200;

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        Assert.Equal([0, 0, 200], host.Context.GetVariable<CapturedImage>("bin")!.Data);
    }
}
