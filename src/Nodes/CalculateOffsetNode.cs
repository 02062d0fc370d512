/*
 * Computes the planar and angular offset from a configured current pose to a configured target
 * pose and returns it as a flow result. ExecuteAsync subtracts current from target and wraps the
 * angle difference into (-180, 180] with NormalizeAngle. It derives the straight-line distance
 * and, when a result variable is chosen, writes the result and its flattened fields through
 * WriteOffsetVariables. Any exception, cancellation included, is logged, flagged on the result
 * variable and returned as a Failure.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("CalculateOffset", FlowNodeGroup.Calculation, "偏移计算", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class CalculateOffsetNode : FlowNodeBase
{
    [Param(Label = "当前 X", Group = "当前位置", Order = 0)]
    public double CurrentX { get; set; }

    [Param(Label = "当前 Y", Group = "当前位置", Order = 1)]
    public double CurrentY { get; set; }

    [Param(Label = "当前角度", Group = "当前位置", Order = 2)]
    public double CurrentAngleInDegrees { get; set; }

    [Param(Label = "目标 X", Group = "目标位置", Order = 3)]
    public double TargetX { get; set; }

    [Param(Label = "目标 Y", Group = "目标位置", Order = 4)]
    public double TargetY { get; set; }

    [Param(Label = "目标角度", Group = "目标位置", Order = 5)]
    public double TargetAngleInDegrees { get; set; }

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 6, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CalculateOffsetNode(ILogService? logger = null)
        : base(logger)
    {
        Name = "偏移计算";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked once, before any work; because it throws inside the try, a
            // cancelled run ends as an ordinary Failure rather than escaping the node.
            ct.ThrowIfCancellationRequested();
            var deltaX = TargetX - CurrentX;
            var deltaY = TargetY - CurrentY;
            // Wrapping picks the shorter turn: current 170° and target -170° give a raw difference
            // of -340, which NormalizeAngle turns into 20.
            var deltaAngle = NormalizeAngle(TargetAngleInDegrees - CurrentAngleInDegrees);
            var result = new OffsetCalculationResult
            {
                DeltaX = deltaX,
                DeltaY = deltaY,
                DeltaAngleInDegrees = deltaAngle,
                Distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY),
                CurrentPoint = new VisionPoint(CurrentX, CurrentY),
                TargetPoint = new VisionPoint(TargetX, TargetY),
                Success = true
            };

            // Variables are written only when a result variable is set; without one the node still
            // succeeds and returns the result on "Out".
            if (!ResultVariable.IsEmpty)
                WriteOffsetVariables(context, context.ResolveVariableName(ResultVariable, string.Empty), result);
            Logger?.Debug($"偏移计算完成: dx={deltaX:F3}, dy={deltaY:F3}, da={deltaAngle:F3}");
            return Task.FromResult(Success(result, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error("偏移计算失败: " + ex.Message);
            if (!ResultVariable.IsEmpty)
            {
                // On failure, the _Success and _Error entries go through the ResourceValue
                // overload of SetVariable rather than the resolved name used on success.
                context.SetVariable(ResultVariable, "_Success", false);
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            }

            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Stores the full result under key and each scalar under key plus a suffix, so a later node
    /// can read, say, Offset_DeltaX without unpacking the object.
    /// </summary>
    private static void WriteOffsetVariables(IFlowContext context, string key, OffsetCalculationResult result)
    {
        context.SetVariable(key, result);
        context.SetVariable($"{key}_Success", result.Success);
        context.SetVariable($"{key}_DeltaX", result.DeltaX);
        context.SetVariable($"{key}_DeltaY", result.DeltaY);
        context.SetVariable($"{key}_DeltaAngle", result.DeltaAngleInDegrees);
        context.SetVariable($"{key}_Distance", result.Distance);
    }

    /// <summary>
    /// Shifts by whole turns until the value lies in the half-open range (-180, 180]: exactly -180
    /// becomes 180, 540 becomes 180, and -190 becomes 170.
    /// </summary>
    private static double NormalizeAngle(double angleInDegrees)
    {
        while (angleInDegrees <= -180)
            angleInDegrees += 360;
        while (angleInDegrees > 180)
            angleInDegrees -= 360;
        return angleInDegrees;
    }
}
