/*
 * Tests the edge, circle, line, rectangle and distance measuring nodes on two-level synthetic
 * grayscale images whose geometry is known. Each test stores an image as a variable, sets the
 * node's search region or parameters and executes it. It then checks the result data or the
 * result-prefixed variables, with tolerances of about a pixel because edges fall between integer
 * pixels.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class MeasureTests
{
    private static CapturedImage Disc(double cx, double cy, double radius)
        => TestHost.Gray(100, 90, (x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius ? 220 : 30);

    [Fact]
    public async Task FindEdge_finds_a_vertical_step_at_its_column()
    {
        using var host = new TestHost();
        // The step lies between column 19 (value 10) and column 20 (value 200), so the edge X is
        // expected anywhere in [19,20].
        host.Put("img", TestHost.Gray(40, 20, (x, _) => x < 20 ? 10 : 200));
        var node = host.Resolve<FindEdgeNode>();
        node.InputImage = TestHost.Var("img");
        node.ResultVariable = TestHost.Var("edge");

        var result = await node.ExecuteAsync(host.Context);

        Assert.Equal("Found", result.Port);
        Assert.InRange(host.Context.GetVariable<double>("edge_X"), 19, 20);
        // Expects 20 edge points, the same as the image height of 20 rows.
        Assert.Equal(20, ((FindEdgeResult)result.Data!).EdgePoints.Count);
    }

    [Fact]
    public async Task FindCircle_finds_a_disc()
    {
        using var host = new TestHost();
        host.Put("img", Disc(50, 45, 20));
        var node = host.Resolve<FindCircleNode>();
        node.InputImage = TestHost.Var("img");
        node.ResultVariable = TestHost.Var("c");

        var result = await node.ExecuteAsync(host.Context);

        Assert.Equal("Found", result.Port);
        Assert.InRange(host.Context.GetVariable<double>("c_X"), 49, 51);
        Assert.InRange(host.Context.GetVariable<double>("c_Y"), 44, 46);
        Assert.InRange(host.Context.GetVariable<double>("c_Radius"), 19, 21);
    }

    [Fact]
    public async Task MeasureCircle_measures_a_disc_around_its_centre()
    {
        using var host = new TestHost();
        host.Put("img", Disc(40, 35, 15));
        var node = host.Resolve<MeasureCircleNode>();
        node.InputImage = TestHost.Var("img");
        (node.CenterX, node.CenterY, node.MinRadius, node.MaxRadius) = (41, 36, 5, 30);
        node.ResultVariable = TestHost.Var("c");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        var circle = host.Context.GetVariable<VisionCircle>("c_Circle");
        Assert.InRange(circle.Center.X, 39, 41);
        Assert.InRange(circle.Center.Y, 34, 36);
        Assert.InRange(circle.Radius, 14, 16);
        Assert.True(host.Context.GetVariable<bool>("c_Success"));
    }

    [Fact]
    public async Task MeasureLine_fits_a_drawn_edge()
    {
        using var host = new TestHost();
        // A vertical step between columns 39 and 40, which the 60×20 region centred at (40,30)
        // straddles.
        host.Put("img", TestHost.Gray(80, 60, (x, _) => x < 40 ? 20 : 220));
        var node = host.Resolve<MeasureLineNode>();
        node.InputImage = TestHost.Var("img");
        (node.CenterX, node.CenterY, node.Width, node.Height) = (40, 30, 60, 20);
        node.ResultVariable = TestHost.Var("l");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        var line = host.Context.GetVariable<VisionLine>("l_Line");
        Assert.InRange(line.Start.X, 39, 40);
        Assert.InRange(line.End.X, 39, 40);
        Assert.Equal(19, line.Length, 3);
    }

    [Fact]
    public async Task MeasureRect_measures_a_drawn_rectangle()
    {
        using var host = new TestHost();
        // The bright block covers columns 30–69 and rows 20–49, which is 40×30 pixels. Its
        // expected centre is the midpoint of the first and last pixel indices: (30+69)/2 = 49.5
        // and (20+49)/2 = 34.5.
        host.Put("img", TestHost.Gray(100, 80, (x, y) => x is >= 30 and < 70 && y is >= 20 and < 50 ? 210 : 20));
        var node = host.Resolve<MeasureRectNode>();
        node.InputImage = TestHost.Var("img");
        (node.CenterX, node.CenterY, node.Width, node.Height) = (50, 35, 60, 50);
        node.ResultVariable = TestHost.Var("r");

        var result = await node.ExecuteAsync(host.Context);

        var rect = Assert.IsType<VisionRotatedRect>(result.Data);
        Assert.Equal(49.5, rect.Center.X, 1);
        Assert.Equal(34.5, rect.Center.Y, 1);
        Assert.Equal(40, rect.Width, 1);
        Assert.Equal(30, rect.Height, 1);
        Assert.Equal(40, host.Context.GetVariable<double>("r_Width"), 1);
    }

    [Fact]
    public async Task MeasureDistance_scales_the_pixel_distance()
    {
        using var host = new TestHost();
        var node = host.Resolve<MeasureDistanceNode>();
        (node.EndX, node.EndY, node.PixelRatio) = (30, 40, 0.1);
        node.ResultVariable = TestHost.Var("d");

        var result = await node.ExecuteAsync(host.Context);

        Assert.Equal(5d, (double)result.Data!, 9);
        Assert.Equal(50d, host.Context.GetVariable<double>("d_Pixel"), 9);
    }
}
