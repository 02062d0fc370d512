/*
 * Measures the distance between two points by joining them into a line and reading its length,
 * center and angle. Each point comes from its variable or, as the fallback handed to ResolvePoint,
 * from the coordinate parameters. The distance is the Out value. With a result variable set, the
 * number, the full result, the line, its center and its angle are stored under suffixed keys.
 * Failures, including cancellation, become a Failure result.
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
    /// 点点距离节点。
    /// </summary>
    [Transient]
    [FlowNode("DistancePP", FlowNodeGroup.Measure, "点点距离", Icon = "Measure", IconAsset = "NodeAction.png")]
    public sealed class DistancePPNode : FlowNodeBase
    {
        [Param(Label = "点1变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0)]
        public ResourceValue Point1Variable { get; set; } = ResourceValue.Empty;

        [Param(Label = "点2变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 1)]
        public ResourceValue Point2Variable { get; set; } = ResourceValue.Empty;

        /// <summary>
        /// All four coordinates default to 0. With no variables and no edits, both fallback points
        /// are the origin.
        /// </summary>
        [Param(Label = "点1 X", Group = "点1", Order = 2)]
        public double P1X { get; set; }

        [Param(Label = "点1 Y", Group = "点1", Order = 3)]
        public double P1Y { get; set; }

        [Param(Label = "点2 X", Group = "点2", Order = 4)]
        public double P2X { get; set; }

        [Param(Label = "点2 Y", Group = "点2", Order = 5)]
        public double P2Y { get; set; }

        [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 6, Required = true)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public DistancePPNode(ILogService? logger = null) : base(logger)
        {
            Name = "点点距离";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var point1 = VisionGeometryNodeHelpers.ResolvePoint(context, Point1Variable, new VisionPoint(P1X, P1Y));
                var point2 = VisionGeometryNodeHelpers.ResolvePoint(context, Point2Variable, new VisionPoint(P2X, P2Y));
                // The line is built from point1 to point2. Its Length supplies the distance, and
                // its Center and AngleInDegrees supply the values written below.
                var line = new VisionLine(point1, point2);
                var center = line.Center;
                var result = new DistanceResult
                {
                    StartX = point1.X,
                    StartY = point1.Y,
                    EndX = point2.X,
                    EndY = point2.Y,
                    Distance = line.Length
                };
                if (!ResultVariable.IsEmpty)
                {
                    var key = ResultVariable.ResolveVariableName(context, string.Empty);
                    // The bare key and _Distance hold the same distance. For example, key D gives
                    // D and D_Distance, next to D_Result, D_Line, D_Center, D_CenterX, D_CenterY
                    // and D_Angle.
                    context.SetVariable(key, result.Distance);
                    context.SetVariable(key + "_Result", result);
                    context.SetVariable(key + "_Line", line);
                    context.SetVariable(key + "_Center", center);
                    context.SetVariable(key + "_CenterX", center.X);
                    context.SetVariable(key + "_CenterY", center.Y);
                    context.SetVariable(key + "_Angle", line.AngleInDegrees);
                    context.SetVariable(key + "_Distance", result.Distance);
                }

                Logger?.Debug($"点点距离完成: distance={result.Distance:F4}, angle={line.AngleInDegrees:F4}");
                return Task.FromResult(Success(result.Distance, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error("点点距离失败: " + ex.Message);
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
