/*
 * Measures the straight-line distance between two configured pixel points through an optional
 * geometry-measurement service. The pixel distance is scaled by a mm-per-pixel ratio. The scaled
 * value is the node's result and, when a result variable is set, it is stored together with the
 * raw pixel distance and the full measurement result. The node runs synchronously and wraps its
 * outcome in a completed task.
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
[FlowNode("MeasureDistance", FlowNodeGroup.Vision, "测量距离", Icon = "Measure", IconAsset = "ImgMotionFunction.png")]
public class MeasureDistanceNode : FlowNodeBase
{
    private readonly IGeometryMeasurement? _geometryMeasurement;

    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "起点 X", Group = "ROI", Order = 1)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double StartX { get; set; } = 0;

    [Param(Label = "起点 Y", Group = "ROI", Order = 2)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double StartY { get; set; } = 0;

    [Param(Label = "终点 X", Group = "ROI", Order = 3)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double EndX { get; set; } = 0;

    [Param(Label = "终点 Y", Group = "ROI", Order = 4)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double EndY { get; set; } = 0;

    [Param(Label = "像素比例", Group = "参数", Order = 5, Description = "mm/pixel")]
    [ParamRange(0, 1000, Step = 0.001, Unit = "mm/px")]
    public double PixelRatio { get; set; } = 1.0;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 6, Description = "实际距离写入该变量")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public MeasureDistanceNode(ILogService? logger = null, IGeometryMeasurement? geometryMeasurement = null)
        : base(logger)
    {
        Name = "测量距离";
        _geometryMeasurement = geometryMeasurement;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // A missing service throws here, and the catch below turns that into a Failure result
            // with this message.
            var measurement = _geometryMeasurement ?? throw new InvalidOperationException("几何测量不可用，检测未执行。");
            var result = measurement.MeasureDistance(
                new VisionPoint(StartX, StartY),
                new VisionPoint(EndX, EndY));

            // Converts pixels to millimetres. For example, 50 px × 0.02 mm/px gives 1.000 mm. A
            // ratio of 0 makes every distance 0.
            double actualDistance = result.Distance * PixelRatio;
            Logger?.Debug($"测量距离: {result.Distance:F2} pixels = {actualDistance:F3} mm");
            // Three variables are written: the scaled distance under the name itself, the raw
            // pixel distance with "_Pixel" and the whole measurement object with "_Result".
            if (!ResultVariable.IsEmpty)
            {
                context.SetVariable(ResultVariable, actualDistance);
                context.SetVariable(ResultVariable, "_Pixel", result.Distance);
                context.SetVariable(ResultVariable, "_Result", result);
            }
            return Task.FromResult(Success(actualDistance));
        }
        catch (Exception ex)
        {
            Logger?.Error($"测量距离失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
