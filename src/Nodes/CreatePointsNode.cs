/*
 * Builds a point list from PointsVariable and PointsText and wraps it in a point or crosshair
 * overlay graphic for display. ExecuteAsync resolves the points through
 * VisionGeometryNodeHelpers.ResolvePoints, chooses the overlay type from PointShape and returns
 * the list on "Out". When a result variable is chosen, WritePointVariables stores the list, its
 * count, the overlay and each point's coordinates. Errors are logged, recorded in an _Error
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
[FlowNode("CreatePoints", FlowNodeGroup.Geometry, "创建点集", Icon = "Point", IconAsset = "NodeAction.png")]
public sealed class CreatePointsNode : FlowNodeBase
{
    [Param(Label = "点集变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Description = "可选，类型为 VisionPoint 列表、VisionRegion 或 VisionOverlayGraphic")]
    public ResourceValue PointsVariable { get; set; } = ResourceValue.Empty;

    [Param(Label = "点集文本", Group = "输入", Order = 1, Description = "格式：x,y;x,y，也支持 ${变量名} 替换")]
    public string PointsText { get; set; } = string.Empty;

    [Param(Label = "点形态", Kind = ParamKind.Select, Group = "显示", Order = 2)]
    [ParamOption("Crosshair", "十字线")]
    [ParamOption("Point", "点")]
    public string PointShape { get; set; } = "Crosshair";

    [Param(Label = "显示尺寸", Group = "显示", Order = 3)]
    [ParamRange(1, 1000, Step = 1, Unit = "px")]
    public double DisplaySize { get; set; } = 60;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 4, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CreatePointsNode(ILogService? logger = null) : base(logger)
    {
        Name = "创建点集";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var points = VisionGeometryNodeHelpers.ResolvePoints(context, PointsVariable, PointsText, "PointsText");
            var overlay = new VisionOverlayGraphic
            {
                Type = string.Equals(PointShape, "Point", StringComparison.OrdinalIgnoreCase)
                    ? VisionOverlayGraphicType.Point
                    : VisionOverlayGraphicType.Crosshair,
                Points = points,
                Metadata = new Dictionary<string, object?>
                {
                    ["DisplaySize"] = Math.Max(1, DisplaySize)
                }
            };

            if (!ResultVariable.IsEmpty)
                WritePointVariables(context, context.ResolveVariableName(ResultVariable, string.Empty), points, overlay);
            Logger?.Debug($"创建点集完成: count={points.Count}");
            // Only the point list leaves on the port; the overlay is handed on only through the
            // _Overlay variable.
            return Task.FromResult(Success(points, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error("创建点集失败: " + ex.Message);
            if (!ResultVariable.IsEmpty)
            {
                // This node writes no _Success entry on either path; a failure adds only _Error.
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            }

            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// For three points, key receives the list, _Count and _Overlay, plus _Point0 to _Point2 each
    /// with _X and _Y, for 12 variables in all. Entries left by an earlier run with more points are
    /// not cleared here.
    /// </summary>
    private static void WritePointVariables(IFlowContext context, string key, IReadOnlyList<VisionPoint> points, VisionOverlayGraphic overlay)
    {
        context.SetVariable(key, points);
        context.SetVariable($"{key}_Count", points.Count);
        context.SetVariable($"{key}_Overlay", overlay);
        for (var i = 0; i < points.Count; i++)
        {
            context.SetVariable($"{key}_Point{i}", points[i]);
            context.SetVariable($"{key}_Point{i}_X", points[i].X);
            context.SetVariable($"{key}_Point{i}_Y", points[i].Y);
        }
    }
}
