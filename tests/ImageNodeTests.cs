/*
 * Tests for the image nodes, each run on a fresh TestHost whose context holds the input and output
 * images as variables. ImageNodeTests cover loading, saving, colour conversion, blur, cropping and
 * thresholding. ImageOperationTests cover arithmetic, inversion, normalisation, morphology, edge
 * detection, blobs and display, plus the failures for a missing or non-image input and for a host
 * without a backend. Inputs are small synthetic gray images from TestHost.Gray, built so each
 * expected byte array can be worked out by hand. Most ImageOperationTests go through RunAsync,
 * which asserts success and reads back the variable out.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class ImageNodeTests
{
    /// <summary>
    /// Step is 40×20: value 10 in columns 0 to 19 and 200 in columns 20 to 39.
    /// </summary>
    private static readonly CapturedImage Step = TestHost.Gray(40, 20, (x, _) => x < 20 ? 10 : 200);

    [Fact]
    public async Task LoadImage_reads_a_file_and_cycles_a_folder_in_name_order()
    {
        using var host = new TestHost();
        var codec = host.Resolve<IImageCodec>();
        Directory.CreateDirectory(host.PathOf("frames"));
        // b.png is 4 wide and a.png 5 wide, and they are written in reverse name order, so the
        // folder sequence checked below can only come from sorting by name.
        await codec.SaveAsync(TestHost.Gray(4, 3, (_, _) => 1), host.PathOf("frames/b.png"));
        await codec.SaveAsync(TestHost.Gray(5, 3, (_, _) => 2), host.PathOf("frames/a.png"));
        var file = host.Resolve<LoadImageNode>();
        file.ImagePath = host.PathOf("frames/b.png");
        file.ResultVariable = TestHost.Var("img");
        var folder = host.Resolve<LoadImageNode>();
        // The path is the placeholder ${dir} and the folder goes into the variable dir, so the
        // node has to expand it from the context.
        folder.ImagePath = "${dir}";
        folder.LoadMode = "Directory";
        host.Context.SetVariable("dir", host.PathOf("frames"));

        Assert.True((await file.ExecuteAsync(host.Context)).Success);
        var widths = new List<int>();
        // Three runs over two files: a.png (5), b.png (4), then a.png again, hence [5, 4, 5].
        for (var i = 0; i < 3; i++) widths.Add(((CapturedImage)(await folder.ExecuteAsync(host.Context)).Data!).Width);

        Assert.Equal(4, host.Context.GetVariable<int>("img_Width"));
        // A PNG written from Gray8 data is expected to load back as Gray8.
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
            // Only PNG is compared byte for byte because it is lossless; JPG is lossy, so for it,
            // as for BMP, only the size is checked.
            if (format == "PNG") Assert.Equal(Step.Data, loaded.Data);
        }
    }

    [Fact]
    public async Task ImageConvert_turns_color_into_gray()
    {
        using var host = new TestHost();
        host.Put("bgr", new CapturedImage { Width = 1, Height = 1, Channels = 3, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Bgr24, Data = [0, 0, 255] });
        var node = host.Resolve<ImageConvertNode>();
        node.InputImage = TestHost.Var("bgr");
        node.OutputImage = TestHost.Var("gray");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        // BT.601 luma of the pure red pixel: 0.299 × 255 = 76.245, which rounds to 76.
        Assert.Equal([76], host.Context.GetVariable<CapturedImage>("gray")!.Data);
    }

    [Fact]
    public async Task ImageFilter_leaves_a_dot_at_kernel_1_and_spreads_it_over_3x3_at_kernel_3()
    {
        using var host = new TestHost();
        // A single 255 at (4, 4), index 4 × 9 + 4 = 40, on a 9×9 black image.
        var dot = host.Put("img", TestHost.Gray(9, 9, (x, y) => x == 4 && y == 4 ? 255 : 0));
        var node = host.Resolve<ImageFilterNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("soft");
        node.KernelSize = 1;
        Assert.Equal(dot.Data, ((CapturedImage)(await node.ExecuteAsync(host.Context)).Data!).Data);

        node.KernelSize = 3;
        var soft = ((CapturedImage)(await node.ExecuteAsync(host.Context)).Data!).Data;
        var spread = Enumerable.Range(0, 81).Where(i => soft[i] > 0).ToArray();
        // These are the indices y × 9 + x for x and y from 3 to 5: the 3×3 block around the dot,
        // and no pixel outside it.
        Assert.Equal([30, 31, 32, 39, 40, 41, 48, 49, 50], spread);
        // The centre gives part of its value to its neighbours but keeps some, so it is neither 0
        // nor 255.
        Assert.InRange(soft[40], 1, 254);
    }

    [Fact]
    public async Task ImageRoi_crops_the_rectangle()
    {
        using var host = new TestHost();
        // Each pixel holds y × 10 + x, so every byte tells its own position.
        host.Put("img", TestHost.Gray(10, 10, (x, y) => y * 10 + x));
        var node = host.Resolve<ImageRoiNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("roi");
        (node.X, node.Y, node.Width, node.Height) = (2, 3, 4, 2);

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        var roi = host.Context.GetVariable<CapturedImage>("roi")!;
        Assert.Equal((4, 2), (roi.Width, roi.Height));
        // Columns 2 to 5 of rows 3 and 4 give 32–35 and 42–45.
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

        // 128 maps to 0, so a pixel must lie strictly above the threshold to be raised to MaxValue
        // 200.
        Assert.Equal([0, 0, 200], host.Context.GetVariable<CapturedImage>("bin")!.Data);

        // The other modes: inverted at 128, Otsu between 10 and 50, and each pixel against the mean of 10, 50 and 30.
        foreach (var (type, pixels, expected) in new[] { ("BinaryInv", new[] { 127, 128, 129 }, new byte[] { 200, 200, 0 }), ("Otsu", [10, 50, 50], [0, 200, 200]), ("Adaptive", [10, 50, 30], [0, 200, 0]) })
        {
            // Putting a new image under img re-targets the same node for each mode in turn.
            host.Put("img", TestHost.Gray(3, 1, (x, _) => pixels[x]));
            node.ThresholdType = type;
            Assert.True((await node.ExecuteAsync(host.Context)).Success);
            // In the Adaptive case 30 equals the mean of 30 and gives 0, the same strict
            // comparison as the binary mode.
            Assert.Equal(expected, host.Context.GetVariable<CapturedImage>("bin")!.Data);
        }
    }
}

public class ImageOperationTests
{
    /// <summary>
    /// Runs the node, fails the test with the node's own message if it did not succeed, and returns
    /// the image in the variable out, which each caller sets as its output.
    /// </summary>
    private static async Task<CapturedImage> RunAsync(TestHost host, SDM.Flow.Abstractions.FlowNodeBase node)
    {
        var result = await node.ExecuteAsync(host.Context);
        Assert.True(result.Success, result.Message);
        return host.Context.GetVariable<CapturedImage>("out")!;
    }

    [Fact]
    public async Task ImageArithmetic_combines_two_images_or_a_constant()
    {
        using var host = new TestHost();
        host.Put("a", TestHost.Gray(3, 1, (x, _) => 100 * x));
        host.Put("b", TestHost.Gray(3, 1, (_, _) => 150));
        var node = host.Resolve<ImageArithmeticNode>();
        node.InputImageA = TestHost.Var("a");
        node.InputImageB = TestHost.Var("b");
        node.OutputImage = TestHost.Var("out");
        node.Operation = "AbsDiff";
        // a is 0, 100, 200 and b is 150 everywhere, so |a − b| is 150, 50, 50.
        Assert.Equal([150, 50, 50], (await RunAsync(host, node)).Data);

        // With B set to ResourceValue.Empty the node is expected to use Constant in place of a
        // second image.
        node.InputImageB = SDM.Flow.Abstractions.Values.ResourceValue.Empty;
        node.Operation = "Add";
        node.Constant = 100;
        // 0 + 100 and 100 + 100 stay as they are; 200 + 100 = 300 saturates to 255.
        Assert.Equal([100, 200, 255], (await RunAsync(host, node)).Data);
    }

    [Fact]
    public async Task ImageInvert_and_ImageNormalize_map_grey_levels()
    {
        using var host = new TestHost();
        host.Put("img", TestHost.Gray(3, 1, (x, _) => 50 + 50 * x));
        var invert = host.Resolve<ImageInvertNode>();
        invert.InputImage = TestHost.Var("img");
        invert.OutputImage = TestHost.Var("out");
        // The input is 50, 100, 150, and inverting gives 255 minus each.
        Assert.Equal([205, 155, 105], (await RunAsync(host, invert)).Data);

        var normalize = host.Resolve<ImageNormalizeNode>();
        normalize.InputImage = TestHost.Var("img");
        normalize.OutputImage = TestHost.Var("out");
        // The range 50..150 is stretched to 0..255: (100 − 50) × 255 / 100 = 127.5, which is
        // expected to come out as 127.
        Assert.Equal([0, 127, 255], (await RunAsync(host, normalize)).Data);
        Assert.Equal((byte)50, host.Context.GetVariable<byte>("out_SourceMin"));

        var codec = host.Resolve<IImageCodec>();
        await codec.SaveAsync(new CapturedImage { Width = 1, Height = 1, Channels = 3, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Bgr24, Data = [0, 0, 255] }, host.PathOf("red.png"));
        host.Put("img", await codec.LoadAsync(host.PathOf("red.png")));
        // The red PNG loads as colour; the single expected byte shows it is reduced to its luma 76
        // before being inverted.
        Assert.Equal([255 - 76], (await RunAsync(host, invert)).Data);
    }

    [Fact]
    public async Task Morphology_opening_removes_a_speck_and_keeps_a_block()
    {
        using var host = new TestHost();
        // A one-pixel speck at (1, 1) and a 5×5 block on rows and columns 5 to 9 of a 12×12 black
        // image.
        host.Put("img", TestHost.Gray(12, 12, (x, y) => x == 1 && y == 1 || x is >= 5 and < 10 && y is >= 5 and < 10 ? 255 : 0));
        var node = host.Resolve<MorphologyNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("out");

        // The node runs with its settings untouched, which the test expects to be an opening.
        var opened = await RunAsync(host, node);

        Assert.Equal(0, opened.Data[1 * 12 + 1]);
        // 25 white pixels means the 5×5 block survives whole and nothing else stays white.
        Assert.Equal(25, opened.Data.Count(value => value == 255));
    }

    [Fact]
    public async Task EdgeDetect_marks_only_the_step()
    {
        using var host = new TestHost();
        // Columns 0–4 are 0 and 5–9 are 200, so the step lies between x = 4 and x = 5.
        host.Put("img", TestHost.Gray(10, 5, (x, _) => x < 5 ? 0 : 200));
        var node = host.Resolve<EdgeDetectNode>();
        node.InputImage = TestHost.Var("img");
        node.OutputImage = TestHost.Var("out");

        var edges = await RunAsync(host, node);

        // In row 2 the dark pixel next to the step (x = 4) must be marked, while x = 2 and x = 7,
        // away from it, must stay 0.
        Assert.Equal(255, edges.Data[2 * 10 + 4]);
        Assert.Equal(0, edges.Data[2 * 10 + 2]);
        Assert.Equal(0, edges.Data[2 * 10 + 7]);
    }

    [Fact]
    public async Task BlobAnalysis_reports_blobs_or_routes_not_found()
    {
        using var host = new TestHost();
        // Two blobs: 4 × 5 = 20 pixels in columns 2–5, rows 2–6, and 8 × 6 = 48 pixels in columns
        // 10–17, rows 10–15; MinArea 10 keeps both.
        host.Put("img", TestHost.Gray(20, 20, (x, y) => x is >= 2 and < 6 && y is >= 2 and < 7 || x is >= 10 and < 18 && y is >= 10 and < 16 ? 255 : 0));
        host.Put("dark", TestHost.Gray(20, 20, (_, _) => 0));
        var node = host.Resolve<BlobAnalysisNode>();
        node.InputImage = TestHost.Var("img");
        node.ResultVariable = TestHost.Var("blobs");
        node.MinArea = 10;

        var found = await node.ExecuteAsync(host.Context);
        node.InputImage = TestHost.Var("dark");
        var none = await node.ExecuteAsync(host.Context);

        Assert.Equal("Found", found.Port);
        Assert.Equal(2, ((IReadOnlyList<BlobAnalysisResult>)found.Data!).Count);
        Assert.Equal(48, host.Context.GetVariable<int>("blobs_Area"));
        // The scalar variables describe the 48-pixel blob, whose centroid is ((10 + 17) / 2, (10 +
        // 15) / 2) = (13.5, 12.5).
        Assert.Equal((13.5, 12.5), (host.Context.GetVariable<double>("blobs_X"), host.Context.GetVariable<double>("blobs_Y")));
        Assert.Equal("NotFound", none.Port);
        // The run on the all-black image overwrites blobs_Found with false.
        Assert.False(host.Context.GetVariable<bool>("blobs_Found"));
    }

    [Fact]
    public async Task DisplayImage_publishes_the_frame_with_drawn_overlays()
    {
        using var host = new TestHost();
        host.Put("img", TestHost.Gray(4, 4, (_, _) => 9));
        var published = new List<VisionDisplayFrame>();
        host.Resolve<Plugin.FlowNodes.Vision.Services.VisionDisplayService>().FramePublished += (_, frame) => published.Add(frame);
        var draw = host.Resolve<DrawGraphicsNode>();
        (draw.GraphicType, draw.X, draw.Y, draw.Width, draw.Height, draw.WindowName) = ("Rectangle", 1, 1, 2, 2, "Main");
        var display = host.Resolve<DisplayImageNode>();
        display.InputImage = TestHost.Var("img");
        // The overlay variable names window Main, the same window the rectangle was drawn into.
        display.OverlayVariable = TestHost.Var("Vision/display/Main/overlays");
        // The padded name is expected to reach the published frame trimmed to Main.
        display.WindowName = " Main ";

        Assert.True((await draw.ExecuteAsync(host.Context)).Success);
        Assert.True((await display.ExecuteAsync(host.Context)).Success);

        var frame = Assert.Single(published);
        Assert.Equal("Main", frame.WindowName);
        Assert.Equal(VisionOverlayGraphicType.Rectangle, Assert.Single(frame.Overlays).Type);
        // The frame is also stored as the current display, and its image under the window's own
        // path.
        Assert.Same(frame, host.Context.GetVariable<VisionDisplayFrame>("Vision/display/current"));
        Assert.Same(frame.Image, host.Context.GetVariable<CapturedImage>("Vision/display/Main/image"));
    }

    [Fact]
    public async Task Image_nodes_fail_on_an_unset_or_non_image_input()
    {
        using var host = new TestHost();
        // A string value reaches the not-an-image branch, which an unset variable would not.
        host.Context.SetVariable("text", "not an image");
        var blobs = host.Resolve<BlobAnalysisNode>();
        var roi = host.Resolve<ImageRoiNode>();
        var line = host.Resolve<MeasureLineNode>();

        Assert.Contains("未指定输入图像变量", (await blobs.ExecuteAsync(host.Context)).Message);
        // With no input set, the blob node's message only has to contain the text, while the ROI
        // node's must be exactly it.
        Assert.Equal("未指定输入图像变量", (await roi.ExecuteAsync(host.Context)).Message);
        blobs.InputImage = roi.InputImage = line.InputImage = TestHost.Var("text");
        line.ResultVariable = TestHost.Var("l");
        Assert.Contains("为空或不是图像", (await blobs.ExecuteAsync(host.Context)).Message);
        Assert.Contains("为空或不是图像", (await roi.ExecuteAsync(host.Context)).Message);
        Assert.Contains("为空或不是图像", (await line.ExecuteAsync(host.Context)).Message);
    }

    [Fact]
    public async Task Nodes_without_the_backend_fail_and_say_what_is_missing()
    {
        // The host gets only the plug-in id Plugin.Vision.Algorithm.Halcon, and the asserts expect
        // every backend capability to be unavailable.
        using var host = new TestHost(plugins: ["Plugin.Vision.Algorithm.Halcon"]);
        host.Put("img", TestHost.Gray(4, 4, (_, _) => 0));
        var filter = host.Resolve<ImageFilterNode>();
        filter.InputImage = TestHost.Var("img");
        var edge = host.Resolve<FindEdgeNode>();
        edge.InputImage = TestHost.Var("img");
        edge.ResultVariable = TestHost.Var("edge");
        var load = host.Resolve<LoadImageNode>();
        // The test assembly's own file exists, so the load can only fail because the codec is
        // missing, not because the path is.
        load.ImagePath = typeof(TestHost).Assembly.Location;

        // Each failure comes back as a result message from ExecuteAsync rather than as an
        // exception.
        Assert.Equal("图像预处理不可用，处理未执行。", (await filter.ExecuteAsync(host.Context)).Message);
        Assert.False((await edge.ExecuteAsync(host.Context)).Success);
        // The edge node still writes edge_Found as false when it fails.
        Assert.False(host.Context.GetVariable<bool>("edge_Found"));
        Assert.Equal("图像编解码不可用，无法加载图像。", (await load.ExecuteAsync(host.Context)).Message);
    }
}
