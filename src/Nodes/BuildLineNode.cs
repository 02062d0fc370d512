/*
 * Builds two lines, intersects them and reports the crossing point, the angle between the lines
 * and whether they are parallel. Each line comes from VisionGeometryNodeHelpers.ResolveLine, which
 * receives that line's variable reference and a line made from its four coordinate parameters.
 * TryIntersect and AngleBetweenLines then compute the geometry, and the values are gathered in a
 * LineIntersectionResult. When ResultVariable is set, WriteIntersectionVariables publishes the
 * point and its parts under suffixed names. The node succeeds on Out with the intersection point,
 * and any exception, including cancellation, yields a failure.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// 线线构建节点。
/// </summary>
[Transient]
[FlowNode("BuildLl", FlowNodeGroup.Control, "线线构建",
    Icon = "Measure",
    IconAsset = "NodeAction.png")]
public sealed class BuildLineNode : FlowNodeBase
{
    /// <summary>
    /// 线1变量。
    /// </summary>
    [Param(Label = "直线1变量", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue Line1Variable { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 线2变量。
    /// </summary>
    [Param(Label = "直线2变量", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输入", Order = 1)]
    public ResourceValue Line2Variable { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 线1起点 X。
    /// </summary>
    [Param(Label = "线1起点 X", Group = "直线1", Order = 2)]
    public double Line1StartX { get; set; } = 0;

    /// <summary>
    /// 线1起点 Y。
    /// </summary>
    [Param(Label = "线1起点 Y", Group = "直线1", Order = 3)]
    public double Line1StartY { get; set; } = 0;

    /// <summary>
    /// 线1终点 X。
    /// </summary>
    [Param(Label = "线1终点 X", Group = "直线1", Order = 4)]
    public double Line1EndX { get; set; } = 100;

    /// <summary>
    /// 线1终点 Y。
    /// </summary>
    [Param(Label = "线1终点 Y", Group = "直线1", Order = 5)]
    public double Line1EndY { get; set; } = 0;

    /// <summary>
    /// 线2起点 X。
    /// </summary>
    [Param(Label = "线2起点 X", Group = "直线2", Order = 6)]
    public double Line2StartX { get; set; } = 0;

    /// <summary>
    /// 线2起点 Y。
    /// </summary>
    [Param(Label = "线2起点 Y", Group = "直线2", Order = 7)]
    public double Line2StartY { get; set; } = 100;

    /// <summary>
    /// 线2终点 X。
    /// </summary>
    [Param(Label = "线2终点 X", Group = "直线2", Order = 8)]
    public double Line2EndX { get; set; } = 100;

    /// <summary>
    /// 线2终点 Y。
    /// </summary>
    [Param(Label = "线2终点 Y", Group = "直线2", Order = 9)]
    public double Line2EndY { get; set; } = 100;

    /// <summary>
    /// 结果变量名称。
    /// </summary>
    [Param(Label = "结果变量", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输出", Order = 10, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// 生成线线构建节点实例。
    /// </summary>
    public BuildLineNode(ILogService? logger = null) : base(logger)
    {
        Name = "线线构建";
    }

    /// <summary>
    /// 执行线线构建。
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked once, before any line is resolved; the resulting
            // OperationCanceledException is caught below like any other error and returned as a
            // failure.
            ct.ThrowIfCancellationRequested();

            // The coordinate parameters are always turned into a line and passed along with
            // Line1Variable; with the defaults this is the horizontal segment from (0,0) to
            // (100,0).
            var line1 = VisionGeometryNodeHelpers.ResolveLine(
                context,
                Line1Variable,
                new VisionLine(
                    new VisionPoint(Line1StartX, Line1StartY),
                    new VisionPoint(Line1EndX, Line1EndY)));
            // The defaults give the segment (0,100) to (100,100), so the two default lines are
            // both horizontal and 100 apart.
            var line2 = VisionGeometryNodeHelpers.ResolveLine(
                context,
                Line2Variable,
                new VisionLine(
                    new VisionPoint(Line2StartX, Line2StartY),
                    new VisionPoint(Line2EndX, Line2EndY)));

            // IsParallel is just the negation of TryIntersect's return value; the out intersection
            // is used in every case, including when TryIntersect returns false.
            var isParallel = !VisionGeometryNodeHelpers.TryIntersect(line1, line2, out var intersection);
            // The angle is computed whether or not an intersection was found.
            var angle = VisionGeometryNodeHelpers.AngleBetweenLines(line1, line2);
            var result = new LineIntersectionResult
            {
                Intersection = intersection,
                AngleInDegrees = angle,
                IsParallel = isParallel,
                Line1 = line1,
                Line2 = line2
            };

            // Although the parameter is marked required, an empty reference is tolerated: the
            // variables are skipped but the node still succeeds.
            if (!ResultVariable.IsEmpty)
            {
                var resultKey = ResultVariable.ResolveVariableName(context);
                WriteIntersectionVariables(context, resultKey, result);
            }

            // The point is logged with four decimals even for parallel lines, so the printed
            // coordinates are whatever TryIntersect left in its out value.
            Logger?.Debug($"线线构建完成: parallel={isParallel}, point=({intersection.X:F4},{intersection.Y:F4}), angle={angle:F4}");
            // Parallel lines also return Success on Out; only the _Parallel variable or the result
            // record tells the two cases apart.
            return Task.FromResult(Success(intersection, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"线线构建失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Publishes nine variables under one prefix, e.g. key P gives P, P_Result, P_X, P_Y, P_Point,
    /// P_Angle, P_Parallel, P_Line1 and P_Line2; the bare key and _Point hold the same
    /// intersection, and _X and _Y split it into components.
    /// </summary>
    private static void WriteIntersectionVariables(IFlowContext context, string key, LineIntersectionResult result)
    {
        context.SetVariable(key, result.Intersection);
        // _Result carries the whole record for consumers that need every field at once.
        context.SetVariable($"{key}_Result", result);
        context.SetVariable($"{key}_X", result.Intersection.X);
        context.SetVariable($"{key}_Y", result.Intersection.Y);
        context.SetVariable($"{key}_Point", result.Intersection);
        context.SetVariable($"{key}_Angle", result.AngleInDegrees);
        context.SetVariable($"{key}_Parallel", result.IsParallel);
        context.SetVariable($"{key}_Line1", result.Line1);
        context.SetVariable($"{key}_Line2", result.Line2);
    }
}

/// <summary>
/// 线线交点结果。
/// </summary>
public sealed record LineIntersectionResult
{
    /// <summary>
    /// 交点。
    /// </summary>
    public required VisionPoint Intersection { get; init; }

    /// <summary>
    /// 是否平行。
    /// </summary>
    public bool IsParallel { get; init; }

    /// <summary>
    /// 夹角（度）。
    /// </summary>
    public double AngleInDegrees { get; init; }

    /// <summary>
    /// 第一条线。
    /// </summary>
    public required VisionLine Line1 { get; init; }

    /// <summary>
    /// 第二条线。
    /// </summary>
    public required VisionLine Line2 { get; init; }
}
