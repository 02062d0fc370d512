/*
 * Rotates one point about a center point by a configured angle and publishes the result. For each
 * point, the chosen variable and a fallback point built from the typed X/Y parameters are both
 * passed to the point resolver. The work is synchronous, so the result is wrapped with
 * Task.FromResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("RotateNewPoint", FlowNodeGroup.Action, "旋转新点", Icon = "Point", IconAsset = "NodeAction.png")]
public sealed class RotateNewPointNode : FlowNodeBase
{
    [Param(Label = "中心点变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue CenterVariable { get; set; } = ResourceValue.Empty;

    [Param(Label = "中心 X", Group = "中心", Order = 2)]
    public double CenterX { get; set; }

    [Param(Label = "中心 Y", Group = "中心", Order = 3)]
    public double CenterY { get; set; }

    [Param(Label = "旋转点变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 1)]
    public ResourceValue PointVariable { get; set; } = ResourceValue.Empty;

    [Param(Label = "旋转点 X", Group = "旋转点", Order = 4)]
    public double PointX { get; set; }

    [Param(Label = "旋转点 Y", Group = "旋转点", Order = 5)]
    public double PointY { get; set; }

    [Param(Label = "旋转角度", Group = "参数", Order = 6)]
    [ParamRange(-360, 360, Step = 0.1, Unit = "deg")]
    public double AngleInDegrees { get; set; }

    [Param(Label = "角度取反", Group = "参数", Order = 7)]
    public bool InvertAngle { get; set; }

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 8, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public RotateNewPointNode(ILogService? logger = null) : base(logger)
    {
        Name = "旋转新点";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked only once, before any work, and the rotation itself cannot
            // be interrupted.
            ct.ThrowIfCancellationRequested();
            var center = VisionGeometryNodeHelpers.ResolvePoint(context, CenterVariable, new VisionPoint(CenterX, CenterY));
            var source = VisionGeometryNodeHelpers.ResolvePoint(context, PointVariable, new VisionPoint(PointX, PointY));
            // InvertAngle only flips the sign, e.g. 30 degrees becomes -30. The signed value is
            // both the one rotated by and the one stored under _Angle.
            var angle = InvertAngle ? -AngleInDegrees : AngleInDegrees;
            var rotated = VisionGeometryNodeHelpers.RotatePoint(source, center, angle);

            // ResultVariable is marked required, but an empty one only skips publishing, and the
            // node still succeeds with the rotated point.
            if (!ResultVariable.IsEmpty)
            {
                var key = ResultVariable.ResolveVariableName(context);
                // The rotated point is stored under both the bare key and _Point, beside its
                // coordinates and the inputs used, so later nodes can read either form.
                context.SetVariable(key, rotated);
                context.SetVariable(key + "_X", rotated.X);
                context.SetVariable(key + "_Y", rotated.Y);
                context.SetVariable(key + "_Point", rotated);
                context.SetVariable(key + "_Center", center);
                context.SetVariable(key + "_SourcePoint", source);
                context.SetVariable(key + "_Angle", angle);
            }

            Logger?.Debug($"旋转新点完成: ({source.X:F4},{source.Y:F4}) -> ({rotated.X:F4},{rotated.Y:F4}), angle={angle:F4}");
            // Success goes to the Out port, and any exception from point resolution or rotation
            // becomes a Failure instead.
            return Task.FromResult(Success(rotated, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"旋转新点失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }

}
