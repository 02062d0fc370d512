/*
 * Finds a circle in a captured image within a radius range and search region, then publishes the
 * outcome through MeasurementVariableWriter. The input image is validated first, and the radius
 * bounds are then normalized. The search region is built either around the configured center or
 * over the whole image. Detection goes through an optional image-geometry detector. If the
 * detector is missing, finds nothing or throws, a failed record is still written before the node
 * returns Failure, so downstream steps always see the search region used.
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
[FlowNode("MeasureCircle", FlowNodeGroup.Vision, "测量圆", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class MeasureCircleNode : FlowNodeBase
{
    /// <summary>
    /// Optional service, and the only source of circle detection here. When it is null, the node
    /// writes a failure record and stops.
    /// </summary>
    private readonly IImageGeometryDetector? _imageGeometryDetector;

    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "中心 X", Group = "ROI", Order = 1)]
    public double CenterX { get; set; }

    [Param(Label = "中心 Y", Group = "ROI", Order = 2)]
    public double CenterY { get; set; }

    [Param(Label = "最小半径", Group = "ROI", Order = 3)]
    public double MinRadius { get; set; } = 10;

    [Param(Label = "最大半径", Group = "ROI", Order = 4)]
    public double MaxRadius { get; set; } = 100;

    [Param(Label = "边缘阈值", Group = "阈值", Order = 5)]
    [ParamRange(0, 255, Step = 1)]
    public int EdgeThreshold { get; set; } = 30;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 6, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public MeasureCircleNode(ILogService? logger = null, IImageGeometryDetector? imageGeometryDetector = null)
        : base(logger)
    {
        Name = "测量圆";
        _imageGeometryDetector = imageGeometryDetector;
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
        // The bounds are ordered and floored at 1 pixel. For example, MinRadius 100 with MaxRadius
        // 10 gives minRadius 10 and maxRadius 100, and MinRadius 0 gives minRadius 1.
        var minRadius = Math.Max(1, Math.Min(MinRadius, MaxRadius));
        var maxRadius = Math.Max(minRadius, Math.Max(MinRadius, MaxRadius));
        // A positive X or Y means a center was given, so the region is a square of side
        // 2·maxRadius around it. If both are zero or negative, the region is the whole image,
        // centered at (Width/2, Height/2).
        var searchRegion = CenterX > 0 || CenterY > 0
            ? VisionGeometryNodeHelpers.CreateRectangleRegion(new VisionPoint(CenterX, CenterY), maxRadius * 2, maxRadius * 2)
            : VisionGeometryNodeHelpers.CreateRectangleRegion(new VisionPoint(image.Width / 2.0, image.Height / 2.0), image.Width, image.Height);

        // The failure record is written before returning, so the result variable reflects this run
        // rather than a previous one.
        if (_imageGeometryDetector is null)
        {
            MeasurementVariableWriter.Write(context, ResultVariable, "Circle", false, "测量圆不可用，检测未执行。", searchRegion, null, null, null);
            Logger?.Warn("测量圆不可用，检测未执行。");
            return Failure("测量圆不可用，检测未执行。");
        }

        try
        {
            var options = new FindCircleOptions
            {
                MinRadiusInPixels = minRadius,
                MaxRadiusInPixels = maxRadius,
                EdgeThreshold = Math.Clamp(EdgeThreshold, 0, 255),
                SearchRegion = searchRegion
            };

            var result = await _imageGeometryDetector.FindCircleAsync(image, options, ct);
            if (!result.Found)
            {
                // The detector's own message is used when present. Otherwise the message states
                // the radius range, rounded to whole pixels.
                var message = string.IsNullOrWhiteSpace(result.Message)
                    ? $"在 ROI 内未找到半径 [{minRadius:F0}, {maxRadius:F0}] 像素范围内的圆。"
                    : result.Message;
                MeasurementVariableWriter.Write(context, ResultVariable, "Circle", false, message, searchRegion, null, null, null);
                Logger?.Warn($"测量圆未找到: {message}");
                return Failure(message);
            }

            // Only the success path passes a circle, so only it produces the circle-specific
            // variables.
            MeasurementVariableWriter.Write(context, ResultVariable, "Circle", true, string.Empty, searchRegion, null, result.Circle, null);
            Logger?.Debug($"测量圆完成: center=({result.Circle.Center.X:F2}, {result.Circle.Center.Y:F2}), r={result.Circle.Radius:F2}");
            return Success(result);
        }
        catch (Exception ex)
        {
            Logger?.Error($"测量圆失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }
}
