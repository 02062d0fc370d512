/*
 * Fits a straight line or a circle to a set of points and publishes the fit to the flow. Each node
 * gets its points from a variable or from text through VisionGeometryNodeHelpers.ResolvePoints and
 * checks the minimum count. It then splits the points into X and Y arrays for the fitting routine
 * and wraps the result in a vision shape, which is returned on the "Out" port. When a result
 * variable is set, a private writer spreads the shape over a base key plus suffixed keys. Any
 * exception, cancellation included, becomes a failure result and does not propagate.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Controls;
using SDM.Vision.Algorithms.GeometryMeasurement;
using SDM.Vision.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Fits one line through the resolved points and returns it as a VisionLine.
/// </summary>
[Transient]
[FlowNode("FitLine", FlowNodeGroup.Vision, "拟合直线", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class FitLineNode : FlowNodeBase
{
    [Param(Label = "点集变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue PointsVariable { get; set; } = ResourceValue.Empty;

    [Param(Label = "点集文本", Group = "输入", Order = 1, Description = "格式：x,y;x,y，也支持 ${变量名} 替换")]
    public string PointsText { get; set; } = string.Empty;

    [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 2, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public FitLineNode(ILogService? logger = null) : base(logger)
    {
        Name = "拟合直线";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked only here, before any work. The exception it throws lands in
            // the catch below and is reported as a failure.
            ct.ThrowIfCancellationRequested();
            var points = VisionGeometryNodeHelpers.ResolvePoints(context, PointsVariable, PointsText, nameof(PointsText));
            // Two points are the minimum for a line, so fewer points fail before the fitting
            // routine is called.
            if (points.Count < 2)
                throw new InvalidOperationException("拟合直线至少需要 2 个点。");

            // A null fit result is turned into an exception so that it takes the same failure path
            // as bad input.
            var result = LineFitting.FitLine(points.Select(point => point.X).ToArray(), points.Select(point => point.Y).ToArray())
                ?? throw new InvalidOperationException("拟合直线失败。");
            var line = new VisionLine(new VisionPoint(result.StartX, result.StartY), new VisionPoint(result.EndX, result.EndY));
            // Variables are written only when a result variable is chosen. The node result carries
            // the line either way.
            if (!ResultVariable.IsEmpty)
                WriteLineVariables(context, context.ResolveVariableName(ResultVariable, string.Empty), line, result);

            Logger?.Debug($"拟合直线完成: start=({line.Start.X:F4},{line.Start.Y:F4}), end=({line.End.X:F4},{line.End.Y:F4})");
            return Task.FromResult(Success(line, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"拟合直线失败: {ex.Message}");
            // On failure the message goes to the _Error slot of the result variable. A successful
            // run stores the numeric fit error there instead, so readers of that key may see
            // either a string or a number.
            if (!ResultVariable.IsEmpty)
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Writes the line under key and also under suffixed keys such as key_Start, key_Length and
    /// key_Overlay, so later nodes can read single components without unpacking the object.
    /// </summary>
    private static void WriteLineVariables(IFlowContext context, string key, VisionLine line, LineResult result)
    {
        context.SetVariable(key, line);
        context.SetVariable(key + "_Result", result);
        context.SetVariable(key + "_Start", line.Start);
        context.SetVariable(key + "_End", line.End);
        context.SetVariable(key + "_StartX", line.Start.X);
        context.SetVariable(key + "_StartY", line.Start.Y);
        context.SetVariable(key + "_EndX", line.End.X);
        context.SetVariable(key + "_EndY", line.End.Y);
        context.SetVariable(key + "_Angle", result.Angle);
        // Converts the angle from radians to degrees; for example, an angle of π/4 gives 45.
        context.SetVariable(key + "_AngleDeg", result.Angle * 180d / Math.PI);
        context.SetVariable(key + "_Length", result.Length);
        context.SetVariable(key + "_Error", result.Error);
        context.SetVariable(key + "_PointCount", result.PointCount);
        context.SetVariable(key + "_Overlay", VisionGeometryNodeHelpers.CreateLineOverlay(line));
    }
}

/// <summary>
/// Fits one circle through the resolved points and returns it as a VisionCircle.
/// </summary>
[Transient]
[FlowNode("FitCircle", FlowNodeGroup.Vision, "拟合圆", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class FitCircleNode : FlowNodeBase
{
    [Param(Label = "点集变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0)]
    public ResourceValue PointsVariable { get; set; } = ResourceValue.Empty;

    [Param(Label = "点集文本", Group = "输入", Order = 1, Description = "格式：x,y;x,y，也支持 ${变量名} 替换")]
    public string PointsText { get; set; } = string.Empty;

    [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 2, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public FitCircleNode(ILogService? logger = null) : base(logger)
    {
        Name = "拟合圆";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var points = VisionGeometryNodeHelpers.ResolvePoints(context, PointsVariable, PointsText, nameof(PointsText));
            // A circle needs at least three points, so fewer points fail before fitting.
            if (points.Count < 3)
                throw new InvalidOperationException("拟合圆至少需要 3 个点。");

            // A null result is reported with a hint that the points may be collinear, since no
            // finite circle passes through such points.
            var result = CircleFitting.FitCircle(points.Select(point => point.X).ToArray(), points.Select(point => point.Y).ToArray())
                ?? throw new InvalidOperationException("拟合圆失败，点集可能共线。");
            var circle = new VisionCircle(new VisionPoint(result.CenterX, result.CenterY), result.Radius);
            if (!ResultVariable.IsEmpty)
                WriteCircleVariables(context, context.ResolveVariableName(ResultVariable, string.Empty), circle, result);

            Logger?.Debug($"拟合圆完成: center=({circle.Center.X:F4},{circle.Center.Y:F4}), r={circle.Radius:F4}");
            return Task.FromResult(Success(circle, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"拟合圆失败: {ex.Message}");
            if (!ResultVariable.IsEmpty)
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Uses the same key scheme as the line writer: the circle goes at key, and its center, radius,
    /// fit error, point count and overlay go under suffixed keys.
    /// </summary>
    private static void WriteCircleVariables(IFlowContext context, string key, VisionCircle circle, CircleResult result)
    {
        context.SetVariable(key, circle);
        context.SetVariable(key + "_Result", result);
        context.SetVariable(key + "_Center", circle.Center);
        context.SetVariable(key + "_CenterX", circle.Center.X);
        context.SetVariable(key + "_CenterY", circle.Center.Y);
        context.SetVariable(key + "_Radius", circle.Radius);
        context.SetVariable(key + "_Error", result.Error);
        context.SetVariable(key + "_PointCount", result.PointCount);
        context.SetVariable(key + "_Overlay", VisionGeometryNodeHelpers.CreateCircleOverlay(circle));
    }
}
