/*
 * Tests the geometry, fitting, ROI, angle, offset and calibration nodes through a TestHost. Each
 * test sets inputs as node properties, executes the node and reads the result data, the message or
 * the result-prefixed variables. Several tests reuse one node across runs and change a single
 * property to reach a second branch, such as parallel lines or malformed text. The calibration
 * tests derive world points from a known affine map, so the solved matrix and pixel↔world round
 * trips can be checked to nine digits.
 */
using System.Globalization;
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.Calibration;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class GeometryNodeTests
{
    [Fact]
    public async Task DistancePP_measures_between_two_points()
    {
        using var host = new TestHost();
        var node = host.Resolve<DistancePPNode>();
        (node.P2X, node.P2Y) = (6, 8);
        node.ResultVariable = TestHost.Var("d");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        Assert.Equal(10d, host.Context.GetVariable<double>("d"));
        Assert.Equal(3d, host.Context.GetVariable<double>("d_CenterX"));
    }

    [Fact]
    public async Task DistancePL_measures_to_the_foot_point()
    {
        using var host = new TestHost();
        var node = host.Resolve<DistancePLNode>();
        (node.PointX, node.PointY) = (30, 40);
        node.ResultVariable = TestHost.Var("d");

        Assert.Equal(40d, (await node.ExecuteAsync(host.Context)).Data);

        Assert.Equal(new VisionPoint(30, 0), host.Context.GetVariable<VisionPoint>("d_FootPoint"));
    }

    [Fact]
    public async Task LinesDistance_takes_the_mode_and_parallel_infinite_lines()
    {
        using var host = new TestHost();
        host.Context.SetVariable("tilted", new VisionLine(new VisionPoint(0, 10), new VisionPoint(100, 20)));
        var node = host.Resolve<LinesDistanceNode>();
        node.ResultVariable = TestHost.Var("gap");
        // With neither line variable set, Infinite mode reports 10 and flags the lines as
        // parallel.
        node.ValueMode = "Infinite";
        Assert.Equal(10d, (await node.ExecuteAsync(host.Context)).Data);
        Assert.True(host.Context.GetVariable<bool>("gap_Parallel"));

        // The tilted line rises from y=10 to y=20, so as infinite lines the pair intersects and
        // the distance is 0. Max mode then reports 20 for the same pair.
        node.Line2Variable = TestHost.Var("tilted");
        Assert.Equal(0d, (await node.ExecuteAsync(host.Context)).Data);
        node.ValueMode = "Max";
        Assert.Equal(20d, (double)(await node.ExecuteAsync(host.Context)).Data!, 9);
    }

    [Fact]
    public async Task BuildLl_intersects_lines_and_flags_parallel_ones()
    {
        using var host = new TestHost();
        var node = host.Resolve<BuildLineNode>();
        node.ResultVariable = TestHost.Var("x");
        // Default lines are parallel: the node still succeeds and only sets the x_Parallel flag.
        var parallel = await node.ExecuteAsync(host.Context);
        Assert.True(parallel.Success);
        Assert.True(host.Context.GetVariable<bool>("x_Parallel"));

        (node.Line1EndX, node.Line1EndY, node.Line2StartX, node.Line2StartY, node.Line2EndX, node.Line2EndY) = (2, 2, 0, 2, 2, 0);
        Assert.Equal(new VisionPoint(1, 1), (await node.ExecuteAsync(host.Context)).Data);
        Assert.False(host.Context.GetVariable<bool>("x_Parallel"));
        Assert.Equal(90d, host.Context.GetVariable<double>("x_Angle"), 9);
    }

    [Fact]
    public async Task RotateNewPoint_rotates_about_the_centre_either_way()
    {
        using var host = new TestHost();
        var node = host.Resolve<RotateNewPointNode>();
        (node.CenterX, node.PointX, node.AngleInDegrees) = (5, 15, 90);
        node.ResultVariable = TestHost.Var("p");

        var turned = (VisionPoint)(await node.ExecuteAsync(host.Context)).Data!;
        node.InvertAngle = true;
        var back = (VisionPoint)(await node.ExecuteAsync(host.Context)).Data!;

        // Rounding to nine digits removes the floating residue that sin and cos leave in the
        // result.
        Assert.Equal((5d, 10d), (Math.Round(turned.X, 9), Math.Round(turned.Y, 9)));
        Assert.Equal((5d, -10d), (Math.Round(back.X, 9), Math.Round(back.Y, 9)));
    }

    [Fact]
    public async Task FitLine_fits_points_from_a_variable()
    {
        using var host = new TestHost();
        host.Context.SetVariable("pts", new List<VisionPoint> { new(0, 0), new(10, 10), new(20, 20) });
        var node = host.Resolve<FitLineNode>();
        node.PointsVariable = TestHost.Var("pts");
        node.ResultVariable = TestHost.Var("l");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        // The three points lie on y = x, so the fitted line angle is 45°.
        Assert.Equal(45d, host.Context.GetVariable<double>("l_AngleDeg"), 9);
        Assert.Equal(3, host.Context.GetVariable<int>("l_PointCount"));
    }

    [Fact]
    public async Task FitCircle_fits_a_circle_and_refuses_collinear_points()
    {
        using var host = new TestHost();
        var node = host.Resolve<FitCircleNode>();
        // Four points on the circle of centre (5,5) and radius 5, given as x,y pairs separated by
        // semicolons.
        node.PointsText = "10,5;5,10;0,5;5,0";
        node.ResultVariable = TestHost.Var("c");
        var circle = (VisionCircle)(await node.ExecuteAsync(host.Context)).Data!;

        // Collinear points make the fit fail. The same message is returned and written to c_Error.
        node.PointsText = "0,0;1,1;2,2";
        var collinear = await node.ExecuteAsync(host.Context);

        Assert.Equal((5d, 5d, 5d), (Math.Round(circle.Center.X, 9), Math.Round(circle.Center.Y, 9), Math.Round(circle.Radius, 9)));
        Assert.Equal("拟合圆失败，点集可能共线。", collinear.Message);
        Assert.Equal(collinear.Message, host.Context.GetVariable<string>("c_Error"));
    }

    [Fact]
    public async Task CreatePoints_expands_placeholders_and_rejects_malformed_text()
    {
        using var host = new TestHost();
        host.Context.SetVariable("x", 7);
        var node = host.Resolve<CreatePointsNode>();
        // ${x} is replaced with the variable's value 7 before parsing, and the space after the
        // semicolon is accepted.
        node.PointsText = "${x},2; 3,4";
        node.ResultVariable = TestHost.Var("pts");
        Assert.True((await node.ExecuteAsync(host.Context)).Success);
        Assert.Equal(2, host.Context.GetVariable<int>("pts_Count"));
        Assert.Equal(7d, host.Context.GetVariable<double>("pts_Point0_X"));

        // The token "3" has no y value, and the error message quotes that token.
        node.PointsText = "1,2;3";
        Assert.Equal("PointsText 点位格式错误：3", (await node.ExecuteAsync(host.Context)).Message);
    }

    [Fact]
    public async Task CreateROI_builds_circle_rotated_and_polygon_regions()
    {
        using var host = new TestHost();
        var node = host.Resolve<CreateRoiNode>();
        node.ResultVariable = TestHost.Var("roi");
        // Circle mode with default properties yields a radius of 30.
        node.RoiType = "Circle";
        Assert.True((await node.ExecuteAsync(host.Context)).Success);
        Assert.Equal(30d, host.Context.GetVariable<double>("roi_Radius"));

        node.RoiType = "RotatedRectangle";
        (node.CenterX, node.CenterY, node.Width, node.Height, node.AngleInDegrees) = (100, 80, 100, 40, 30);
        Assert.True((await node.ExecuteAsync(host.Context)).Success);
        var rect = host.Context.GetVariable<VisionRotatedRect>("roi_RotatedRect");
        Assert.Equal((100, 80, 100, 40, 30), (Math.Round(rect.Center.X, 6), Math.Round(rect.Center.Y, 6), Math.Round(rect.Width, 6), Math.Round(rect.Height, 6), rect.AngleInDegrees));
        // The overlay graphic carries the same rotated rectangle that the node stored as
        // roi_RotatedRect.
        Assert.Equal(rect, host.Context.GetVariable<VisionOverlayGraphic>("roi_Overlay")!.RotatedRect);

        node.RoiType = "Polygon";
        // Two vertices are rejected. The three-vertex polygon then gets bounds spanning the min
        // and max vertex coordinates, (0,0) to (10,8).
        node.PointsText = "0,0;10,0";
        Assert.Equal("多边形 ROI 至少需要 3 个点。", (await node.ExecuteAsync(host.Context)).Message);
        node.PointsText = "0,0;10,0;10,8";
        Assert.Equal(new VisionRect(0, 0, 10, 8), ((VisionRegion)(await node.ExecuteAsync(host.Context)).Data!).Bounds);
    }

    [Fact]
    public async Task MeasureAngle_gives_the_angle_at_the_centre()
    {
        using var host = new TestHost();
        var node = host.Resolve<MeasureAngleNode>();
        (node.CenterX, node.CenterY, node.Point1X, node.Point1Y, node.Point2X, node.Point2Y) = (1, 1, 11, 1, 1, 11);
        node.ResultVariable = TestHost.Var("a");

        Assert.Equal(90d, (double)(await node.ExecuteAsync(host.Context)).Data!, 9);
        Assert.Equal(Math.PI / 2, host.Context.GetVariable<double>("a_Rad"), 9);

        (node.Point2X, node.Point2Y) = (1, 1);
        // Moving Point2 onto the centre leaves a zero-length ray, so the node returns an error
        // message instead of an angle.
        Assert.Equal("点与中心重合，无法测量角度。", (await node.ExecuteAsync(host.Context)).Message);
    }

    [Fact]
    public async Task CalculateOffset_takes_the_shortest_turn()
    {
        using var host = new TestHost();
        var node = host.Resolve<CalculateOffsetNode>();
        (node.CurrentX, node.CurrentY, node.CurrentAngleInDegrees) = (1, 2, 170);
        (node.TargetX, node.TargetY, node.TargetAngleInDegrees) = (4, 6, -170);
        // Going from (1,2) to (4,6) is a 3-4-5 triangle, so the distance is 5. From 170° to -170°,
        // the short turn is 20° rather than -340°.
        node.ResultVariable = TestHost.Var("o");

        Assert.True((await node.ExecuteAsync(host.Context)).Success);

        Assert.Equal(5d, host.Context.GetVariable<double>("o_Distance"));
        Assert.Equal(20d, host.Context.GetVariable<double>("o_DeltaAngle"), 9);
    }
}

public class CalibrationNodeTests
{
    /// <summary>
    /// Nine pixel points: the four corners of a 100×80 field first, so Take(4) and Take(9) pick
    /// sets for the two models.
    /// </summary>
    private static readonly VisionPoint[] Pixels = [new(0, 0), new(100, 0), new(0, 80), new(100, 80), new(50, 40), new(20, 70), new(90, 10), new(60, 60), new(30, 20)];

    /// <summary>
    /// A known affine map, for example (100,0) → (60,15). Its coefficients are the matrix rows that
    /// the calibration test expects back.
    /// </summary>
    private static VisionPoint Map(VisionPoint p) => new(0.5 * p.X - 0.1 * p.Y + 10, 0.2 * p.X + 0.4 * p.Y - 5);

    /// <summary>
    /// Invariant formatting always writes '.' as the decimal separator, whatever the current
    /// culture is.
    /// </summary>
    private static string Text(IEnumerable<VisionPoint> points) => string.Join(";", points.Select(p => FormattableString.Invariant($"{p.X},{p.Y}")));

    [Theory]
    [InlineData("Affine", 4)]
    [InlineData("NinePoint", 9)]
    public async Task NPointCalibration_recovers_a_known_affine_map(string model, int count)
    {
        using var host = new TestHost();
        var node = host.Resolve<NPointCalibrationNode>();
        node.Model = model;
        // Half pixels written with '.' on a machine whose culture writes ',' as the decimal separator.
        var pixels = Pixels.Take(count).Select(p => new VisionPoint(p.X + 0.5, p.Y)).ToList();
        // The half-pixel shift makes the texts contain decimals such as "0.5", and the world
        // points are mapped from the shifted pixels so the map still fits exactly.
        node.PixelPoints = Text(pixels);
        node.WorldPoints = Text(pixels.Select(Map));
        node.ResultVariable = TestHost.Var("cal");
        // The culture is switched only after the texts are built, so the test passes only if the
        // node parses point text without regard to culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");

        var result = await node.ExecuteAsync(host.Context);

        Assert.Equal("Success", result.Port);
        var matrix = host.Context.GetVariable<double[,]>("cal_Matrix")!;
        Assert.Equal([0.5, -0.1, 10, 0.2, 0.4, -5], new[] { matrix[0, 0], matrix[0, 1], matrix[0, 2], matrix[1, 0], matrix[1, 1], matrix[1, 2] }.Select(v => Math.Round(v, 9)));
        // An exact affine map leaves a residual error below 1e-9.
        Assert.True(host.Context.GetVariable<double>("cal_Error") < 1e-9);
    }

    [Fact]
    public async Task NPointCalibration_refuses_too_few_or_unpaired_points()
    {
        using var host = new TestHost();
        var node = host.Resolve<NPointCalibrationNode>();
        node.ResultVariable = TestHost.Var("cal");
        // Three pairs are below the four-pair minimum.
        node.PixelPoints = Text(Pixels.Take(3));
        node.WorldPoints = Text(Pixels.Take(3).Select(Map));
        Assert.Equal("N点标定至少需要 4 组点对。", (await node.ExecuteAsync(host.Context)).Message);

        // Four world points against three pixel points trips the count check, which also writes
        // cal_Success as false.
        node.WorldPoints = Text(Pixels.Take(4).Select(Map));
        Assert.Equal("像素点和机械点数量不一致。", (await node.ExecuteAsync(host.Context)).Message);
        Assert.False(host.Context.GetVariable<bool>("cal_Success"));

        // With equal counts of four, the NinePoint model fails to solve and returns its own
        // message.
        node.Model = "NinePoint";
        node.PixelPoints = Text(Pixels.Take(4));
        Assert.Equal("N点标定求解失败。", (await node.ExecuteAsync(host.Context)).Message);
    }

    [Fact]
    public async Task CoordinateTransform_maps_through_a_stored_calibration_both_ways()
    {
        using var host = new TestHost();
        var pixels = Pixels.Take(4).Select(p => (p.X, p.Y)).ToList();
        var worlds = Pixels.Take(4).Select(Map).Select(p => (p.X, p.Y)).ToList();
        // Saved under the name "Cal1" while the node asks for "cal1", so the lookup ignores case.
        host.Resolve<ICalibrationStore>().SaveCalibration(new VisionCalibrationRecord
        {
            Info = new VisionCalibrationInfo { Name = "Cal1", CameraKey = "Cam1" },
            NPointResult = NPointCalibration.Calibrate4Point(pixels, worlds)
        });
        var node = host.Resolve<CoordinateTransformNode>();
        node.Calibration = new ResourceValue("Calibration", "cal1");
        (node.SourceX, node.SourceY) = (40, 30);
        node.ResultVariable = TestHost.Var("t");

        var world = ((CoordinateTransformResult)(await node.ExecuteAsync(host.Context)).Data!).TargetPoint;
        // Feeding the computed world point back in the reverse direction must return the original
        // pixel (40,30).
        node.Direction = "WorldToPixel";
        (node.SourceX, node.SourceY) = (world.X, world.Y);
        var pixel = ((CoordinateTransformResult)(await node.ExecuteAsync(host.Context)).Data!).TargetPoint;

        Assert.Equal(Map(new VisionPoint(40, 30)).X, world.X, 9);
        Assert.Equal(Map(new VisionPoint(40, 30)).Y, world.Y, 9);
        Assert.Equal((40d, 30d), (Math.Round(pixel.X, 9), Math.Round(pixel.Y, 9)));
    }
}
