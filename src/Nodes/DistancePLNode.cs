/*
 * Measures how far a point lies from a line by projecting the point onto the line and taking the
 * distance to that foot point. The point and the line each come from their variable or, as the
 * fallback passed to the geometry helpers, from the coordinate parameters. The distance is the Out
 * value. When a result variable is set, WriteDistancePlVariables also stores the distance, the
 * inputs and the foot point. Failures, including cancellation, become a Failure result.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>
    /// 点线距离节点。
    /// </summary>
    [Transient]
    [FlowNode("DistancePL", FlowNodeGroup.Measure, "点线距离", Icon = "Measure", IconAsset = "NodeAction.png")]
    public sealed class DistancePLNode : FlowNodeBase
    {
        /// <summary>
        /// PointX and PointY build the fallback point that ResolvePoint receives alongside this
        /// variable.
        /// </summary>
        [Param(Label = "点变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0)]
        public ResourceValue PointVariable { get; set; } = ResourceValue.Empty;

        [Param(Label = "直线变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 1)]
        public ResourceValue LineVariable { get; set; } = ResourceValue.Empty;

        [Param(Label = "点 X", Group = "点", Order = 2)]
        public double PointX { get; set; }

        [Param(Label = "点 Y", Group = "点", Order = 3)]
        public double PointY { get; set; }

        /// <summary>
        /// The four line coordinates build the fallback line handed to ResolveLine together with
        /// LineVariable.
        /// </summary>
        [Param(Label = "线起点 X", Group = "直线", Order = 4)]
        public double LineStartX { get; set; }

        [Param(Label = "线起点 Y", Group = "直线", Order = 5)]
        public double LineStartY { get; set; }

        /// <summary>
        /// With the defaults, the fallback line runs from (0,0) to (100,0), so it has a nonzero
        /// length even when only the point is configured.
        /// </summary>
        [Param(Label = "线终点 X", Group = "直线", Order = 6)]
        public double LineEndX { get; set; } = 100;

        [Param(Label = "线终点 Y", Group = "直线", Order = 7)]
        public double LineEndY { get; set; }

        [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 8, Required = true)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public DistancePLNode(ILogService? logger = null) : base(logger)
        {
            Name = "点线距离";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var point = VisionGeometryNodeHelpers.ResolvePoint(context, PointVariable, new VisionPoint(PointX, PointY));
                var line = VisionGeometryNodeHelpers.ResolveLine(context, LineVariable, new VisionLine(new VisionPoint(LineStartX, LineStartY), new VisionPoint(LineEndX, LineEndY)));
                var projection = VisionGeometryNodeHelpers.ProjectPointToLine(point, line);
                var distance = VisionGeometryNodeHelpers.Distance(point, projection);
                // Start holds the input point and End the foot point, so the result describes the
                // segment whose length is the reported distance.
                var result = new DistanceResult
                {
                    StartX = point.X,
                    StartY = point.Y,
                    EndX = projection.X,
                    EndY = projection.Y,
                    Distance = distance
                };
                if (!ResultVariable.IsEmpty)
                {
                    WriteDistancePlVariables(context, ResultVariable.ResolveVariableName(context, string.Empty), result, point, projection, line);
                }

                Logger?.Debug($"点线距离完成: distance={distance:F4}, foot=({projection.X:F4},{projection.Y:F4})");
                return Task.FromResult(Success(distance, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error("点线距离失败: " + ex.Message);
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// The bare key holds the distance as a number; for example, key D gives D equal to the
        /// distance. The _X and _Y entries repeat the foot point coordinates that are also stored
        /// as _FootPointX and _FootPointY.
        /// </summary>
        private static void WriteDistancePlVariables(IFlowContext context, string key, DistanceResult result, VisionPoint point, VisionPoint footPoint, VisionLine line)
        {
            context.SetVariable(key, result.Distance);
            context.SetVariable(key + "_Result", result);
            context.SetVariable(key + "_Distance", result.Distance);
            context.SetVariable(key + "_Point", point);
            context.SetVariable(key + "_Line", line);
            context.SetVariable(key + "_FootPoint", footPoint);
            context.SetVariable(key + "_FootPointX", footPoint.X);
            context.SetVariable(key + "_FootPointY", footPoint.Y);
            context.SetVariable(key + "_X", footPoint.X);
            context.SetVariable(key + "_Y", footPoint.Y);
        }
    }
}
