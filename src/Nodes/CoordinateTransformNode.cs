/*
 * Maps one point between pixel and machine coordinates using an N-point calibration chosen as a
 * resource. ExecuteAsync resolves the calibration resource from the context, requires it to be a
 * non-empty Calibration resource, and loads it from the store by its path. It then applies
 * WorldToPixel or PixelToWorld according to Direction. The result goes to "Out" and, when a result
 * variable is chosen, into flattened variables. Any failure is logged, flagged on the result
 * variable and returned as a Failure.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("CoordinateTransform", FlowNodeGroup.Calculation, "坐标转换", Icon = "Target", IconAsset = "NodeAction.png")]
public sealed class CoordinateTransformNode : FlowNodeBase
{
    /// <summary>
    /// Null when no calibration store was injected; every run then throws and ends as a Failure.
    /// </summary>
    private readonly ICalibrationStore? _calibrationStore;

    [Param(Label = "标定", Kind = ParamKind.Resource, Resource = "Calibration", Group = "输入", Order = 0, Required = true)]
    public ResourceValue Calibration { get; set; } = ResourceValue.Empty;

    [Param(Label = "输入 X", Group = "输入", Order = 1)]
    public double SourceX { get; set; }

    [Param(Label = "输入 Y", Group = "输入", Order = 2)]
    public double SourceY { get; set; }

    [Param(Label = "转换方向", Kind = ParamKind.Select, Group = "模式", Order = 3)]
    [ParamOption("PixelToWorld", "像素到机械")]
    [ParamOption("WorldToPixel", "机械到像素")]
    public string Direction { get; set; } = "PixelToWorld";

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 4, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CoordinateTransformNode(ILogService? logger = null, ICalibrationStore? calibrationStore = null) : base(logger)
    {
        Name = "坐标转换";
        _calibrationStore = calibrationStore;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var store = _calibrationStore ?? throw new InvalidOperationException("视觉标定不可用，转换未执行。");
            // Calibration can resolve to a value through the context; anything that is not a
            // ResourceValue becomes null here and is rejected on the next line.
            var calibrationResource = Calibration.Resolve(context) as ResourceValue;
            // Null fails the property pattern too, so IsEmpty is only consulted for a
            // ResourceValue whose ResourceId is "Calibration".
            if (calibrationResource is not { ResourceId: "Calibration" } || calibrationResource.IsEmpty)
                throw new InvalidOperationException("未选择有效的视觉标定资源。");
            // The resource's Path is the key under which the store holds the calibration.
            var calibration = store.RequireNPointCalibration(calibrationResource.Path);
            var source = new VisionPoint(SourceX, SourceY);
            // Direction is compared case-insensitively; any value other than the two known ones
            // throws before a result is built, so the node fails rather than picking a default.
            var target = string.Equals(Direction, "WorldToPixel", StringComparison.OrdinalIgnoreCase)
                ? calibration.WorldToPixel(source)
                : string.Equals(Direction, "PixelToWorld", StringComparison.OrdinalIgnoreCase)
                    ? calibration.PixelToWorld(source)
                    : throw new InvalidOperationException("不支持的坐标转换方向: " + Direction);
            var result = new CoordinateTransformResult
            {
                SourcePoint = source,
                TargetPoint = target,
                Direction = Direction,
                Success = true
            };

            // Variables are written only when a result variable is set; the result still goes out
            // on "Out" either way.
            if (!ResultVariable.IsEmpty)
                WriteCoordinateVariables(context, context.ResolveVariableName(ResultVariable, string.Empty), result);
            Logger?.Debug($"坐标转换完成: ({SourceX:F3}, {SourceY:F3}) -> ({result.TargetPoint.X:F3}, {result.TargetPoint.Y:F3})");
            return Task.FromResult(Success(result, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error("坐标转换失败: " + ex.Message);
            if (!ResultVariable.IsEmpty)
            {
                // Failure is recorded through the ResourceValue overload with the _Success and
                // _Error suffixes, so readers of the variable can tell a failed run apart.
                context.SetVariable(ResultVariable, "_Success", false);
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            }

            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Stores the full result under key and the transformed X, Y and Direction as suffixed
    /// variables; the source point is available only inside the full result.
    /// </summary>
    private static void WriteCoordinateVariables(IFlowContext context, string key, CoordinateTransformResult result)
    {
        context.SetVariable(key, result);
        context.SetVariable($"{key}_Success", result.Success);
        context.SetVariable($"{key}_X", result.TargetPoint.X);
        context.SetVariable($"{key}_Y", result.TargetPoint.Y);
        context.SetVariable($"{key}_Direction", result.Direction);
    }
}
