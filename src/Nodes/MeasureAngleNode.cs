/*
 * Measures the unsigned angle at a center point between the rays to two other points, using the
 * dot product and arccosine, and reports it in degrees. All inputs come from the node's
 * pixel-coordinate parameters. The degree value is returned as the node's success value and, when
 * a result variable is set, is also stored in the context together with its radian form.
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

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("MeasureAngle", FlowNodeGroup.Vision, "测量角度", Icon = "Measure", IconAsset = "NodeAction.png")]
public class MeasureAngleNode : FlowNodeBase
{
    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "中心 X", Group = "ROI", Order = 1)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double CenterX { get; set; } = 0;

    [Param(Label = "中心 Y", Group = "ROI", Order = 2)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double CenterY { get; set; } = 0;

    [Param(Label = "点1 X", Group = "ROI", Order = 3)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double Point1X { get; set; } = 0;

    [Param(Label = "点1 Y", Group = "ROI", Order = 4)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double Point1Y { get; set; } = 0;

    [Param(Label = "点2 X", Group = "ROI", Order = 5)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double Point2X { get; set; } = 0;

    [Param(Label = "点2 Y", Group = "ROI", Order = 6)]
    [ParamRange(0, 100000, Step = 1, Unit = "px")]
    public double Point2Y { get; set; } = 0;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 7, Description = "角度(度)写入该变量")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public MeasureAngleNode(ILogService? logger = null)
        : base(logger)
    {
        Name = "测量角度";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // Vectors from the center to each point. For example, with the center at (0,0), point 1 at
        // (10,0) and point 2 at (0,10), the dot product is 0, both magnitudes are 10, cos is 0 and
        // the angle is 90°.
        double dx1 = Point1X - CenterX;
        double dy1 = Point1Y - CenterY;
        double dx2 = Point2X - CenterX;
        double dy2 = Point2Y - CenterY;

        double dot = dx1 * dx2 + dy1 * dy2;
        double mag1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
        double mag2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

        // A point on the center has no direction, so there is no angle to measure.
        if (mag1 == 0 || mag2 == 0)
            return Task.FromResult(Failure("点与中心重合，无法测量角度。"));

        double cosAngle = dot / (mag1 * mag2);
        // Rounding can push the ratio just past ±1 for nearly parallel rays, and Math.Acos returns
        // NaN outside [-1, 1], so the value is clamped first.
        cosAngle = Math.Max(-1, Math.Min(1, cosAngle));
        // Acos yields a value in [0, π], so the result lies in 0..180° and does not change if the
        // two points are swapped.
        double angleRad = Math.Acos(cosAngle);
        double angleDeg = angleRad * 180.0 / Math.PI;

        Logger?.Debug($"测量角度: {angleDeg:F2}°");
        // Variables are written only when a result variable is configured: degrees under the
        // variable itself and radians through the "_Rad" suffix overload.
        if (!ResultVariable.IsEmpty)
        {
            context.SetVariable(ResultVariable, angleDeg);
            context.SetVariable(ResultVariable, "_Rad", angleRad);
        }
        // The degree value is the success payload whether or not a variable was written.
        return Task.FromResult(Success(angleDeg));
    }
}
