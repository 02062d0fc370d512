/*
 * Measures a straight line inside a rotated rectangular ROI. Edge points are detected in the
 * captured image, a line is fitted through them, and the result is published through
 * MeasurementVariableWriter. Two optional services cooperate: the image-geometry detector finds
 * the edge points, and the geometry-measurement service fits the line. The rotated rectangle is
 * what gets recorded as the search region. Detection itself runs on an axis-aligned region derived
 * from it, scanning in a direction chosen from the ROI angle. Every failure path writes a failed
 * record before returning Failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("MeasureLine", FlowNodeGroup.Vision, "测量直线", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class MeasureLineNode : FlowNodeBase
{
    private readonly IImageGeometryDetector? _imageGeometryDetector;
    private readonly IGeometryMeasurement? _geometryMeasurement;

    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "中心 X", Group = "ROI", Order = 1)]
    public double CenterX { get; set; }

    [Param(Label = "中心 Y", Group = "ROI", Order = 2)]
    public double CenterY { get; set; }

    [Param(Label = "宽度", Group = "ROI", Order = 3)]
    public double Width { get; set; } = 100;

    [Param(Label = "高度", Group = "ROI", Order = 4)]
    public double Height { get; set; } = 20;

    [Param(Label = "角度", Group = "ROI", Order = 5)]
    public double AngleInDegrees { get; set; }

    [Param(Label = "边缘阈值", Group = "阈值", Order = 6)]
    [ParamRange(0, 255, Step = 1)]
    public int EdgeThreshold { get; set; } = 30;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 7, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public MeasureLineNode(
        ILogService? logger = null,
        IImageGeometryDetector? imageGeometryDetector = null,
        IGeometryMeasurement? geometryMeasurement = null)
        : base(logger)
    {
        Name = "测量直线";
        _imageGeometryDetector = imageGeometryDetector;
        _geometryMeasurement = geometryMeasurement;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var imageError = VisionGeometryNodeHelpers.ValidateCapturedImage(context, InputImage);
        if (imageError is not null)
        {
            Logger?.Warn(imageError);
            return Failure(imageError);
        }

        var image = context.GetVariable<CapturedImage>(InputImage.Path!);
        // Built from the ROI parameters as entered. This rotated region is the one written to the
        // result variables, even though detection uses a derived region.
        var displayRegion = VisionGeometryNodeHelpers.CreateRotatedRectRegion(new VisionPoint(CenterX, CenterY), Width, Height, AngleInDegrees);

        // Both services are required, because edge finding and line fitting come from different
        // services.
        if (_imageGeometryDetector is null || _geometryMeasurement is null)
        {
            MeasurementVariableWriter.Write(context, ResultVariable, "Line", false, "测量直线不可用，检测未执行。", displayRegion, null, null, null);
            Logger?.Warn("测量直线不可用，检测未执行。");
            return Failure("测量直线不可用，检测未执行。");
        }

        try
        {
            var options = new FindEdgeOptions
            {
                SearchRegion = VisionGeometryNodeHelpers.CreateAxisAlignedRegion(displayRegion),
                Direction = ResolveScanDirection(AngleInDegrees),
                Polarity = VisionEdgePolarity.Both,
                Threshold = Math.Clamp(EdgeThreshold, 0, 255)
            };

            var edge = await _imageGeometryDetector.FindEdgeAsync(image, options, ct);
            if (!edge.Found)
            {
                var message = string.IsNullOrWhiteSpace(edge.Message)
                    ? "在 ROI 内未找到满足阈值的边缘。"
                    : edge.Message;
                MeasurementVariableWriter.Write(context, ResultVariable, "Line", false, message, displayRegion, null, null, null);
                Logger?.Warn($"测量直线未找到: {message}");
                return Failure(message);
            }

            // The fitted result is the node's success payload. The converted VisionLine is what
            // goes into the result variables.
            var fitted = _geometryMeasurement.FitLine(edge.EdgePoints);
            var line = VisionGeometryNodeHelpers.ToVisionLine(fitted);
            MeasurementVariableWriter.Write(context, ResultVariable, "Line", true, string.Empty, displayRegion, line, null, null);
            Logger?.Debug($"测量直线完成: ({line.Start.X:F2},{line.Start.Y:F2})→({line.End.X:F2},{line.End.Y:F2}), angle={line.AngleInDegrees:F2}°, 拟合误差={fitted.Error:F3}");
            return Success(fitted);
        }
        catch (Exception ex)
        {
            Logger?.Error($"测量直线失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Chooses the scan direction from the ROI angle taken modulo 180°, so opposite angles give the
    /// same result. Normalized angles below 45° or above 135° give Horizontal. The range 45..135°
    /// inclusive gives Vertical.
    /// </summary>
    private static VisionEdgeSearchDirection ResolveScanDirection(double angleInDegrees)
    {
        // C# % keeps the sign of the dividend. For example, -30 % 180 is -30, which the next line
        // shifts to 150, and 150 then selects Horizontal.
        var normalized = angleInDegrees % 180.0;
        if (normalized < 0) normalized += 180.0;
        return normalized is < 45.0 or > 135.0
            ? VisionEdgeSearchDirection.Horizontal
            : VisionEdgeSearchDirection.Vertical;
    }
}
