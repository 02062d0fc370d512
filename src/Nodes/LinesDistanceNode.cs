/*
 * Measures the distance between two lines. Each line is resolved through the geometry helper from
 * a flow variable, with a line built from the node's own coordinates passed as the default. The
 * four endpoint-to-other-line distances are computed once and reduced by ValueMode to their
 * average, minimum or maximum; Infinite mode instead treats both as unbounded lines. The chosen
 * distance is returned on the Out port. When a result variable is set, it is stored together with
 * the lines, mode, endpoint distances and a parallel flag under derived names.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>线线距离节点。</summary>
    [Transient]
    [FlowNode("LinesDistance", FlowNodeGroup.Shape, "线线距离", Icon = "Measure", IconAsset = "NodeAction.png")]
    public sealed class LinesDistanceNode : FlowNodeBase
    {
        [Param(Label = "直线1变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0)]
        public ResourceValue Line1Variable { get; set; } = ResourceValue.Empty;

        [Param(Label = "直线2变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 1)]
        public ResourceValue Line2Variable { get; set; } = ResourceValue.Empty;

        [Param(Label = "取值模式", Kind = ParamKind.Enum, Group = "模式", Order = 2)]
        [ParamOption("Average", "平均值")]
        [ParamOption("Min", "最小值")]
        [ParamOption("Max", "最大值")]
        [ParamOption("Infinite", "无限直线")]
        public string ValueMode { get; set; } = "Average";

        [Param(Label = "线1起点 X", Group = "直线1", Order = 3)]
        public double Line1StartX { get; set; }

        [Param(Label = "线1起点 Y", Group = "直线1", Order = 4)]
        public double Line1StartY { get; set; }

        [Param(Label = "线1终点 X", Group = "直线1", Order = 5)]
        public double Line1EndX { get; set; } = 100;

        [Param(Label = "线1终点 Y", Group = "直线1", Order = 6)]
        public double Line1EndY { get; set; }

        [Param(Label = "线2起点 X", Group = "直线2", Order = 7)]
        public double Line2StartX { get; set; }

        [Param(Label = "线2起点 Y", Group = "直线2", Order = 8)]
        public double Line2StartY { get; set; } = 10;

        [Param(Label = "线2终点 X", Group = "直线2", Order = 9)]
        public double Line2EndX { get; set; } = 100;

        [Param(Label = "线2终点 Y", Group = "直线2", Order = 10)]
        public double Line2EndY { get; set; } = 10;

        [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 11, Required = true)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public LinesDistanceNode(ILogService logger = null) : base(logger) { Name = "线线距离"; }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                // Cancellation is checked only here, before any work starts.
                ct.ThrowIfCancellationRequested();
                var line1 = VisionGeometryNodeHelpers.ResolveLine(context, Line1Variable, new VisionLine(new VisionPoint(Line1StartX, Line1StartY), new VisionPoint(Line1EndX, Line1EndY)));
                var line2 = VisionGeometryNodeHelpers.ResolveLine(context, Line2Variable, new VisionLine(new VisionPoint(Line2StartX, Line2StartY), new VisionPoint(Line2EndX, Line2EndY)));
                var endpointDistances = new[]
                {
                    VisionGeometryNodeHelpers.PointToLineDistance(line1.Start, line2),
                    VisionGeometryNodeHelpers.PointToLineDistance(line1.End, line2),
                    VisionGeometryNodeHelpers.PointToLineDistance(line2.Start, line1),
                    VisionGeometryNodeHelpers.PointToLineDistance(line2.End, line1)
                };
                var distance = ResolveDistance(line1, line2, endpointDistances);
                if (!ResultVariable.IsEmpty)
                {
                    var name = ResultVariable.ResolveVariableName(context);
                    // The base name and name_Distance both receive the same value.
                    context.SetVariable(name, distance);
                    context.SetVariable(name + "_Distance", distance);
                    context.SetVariable(name + "_Line1", line1);
                    context.SetVariable(name + "_Line2", line2);
                    context.SetVariable(name + "_Mode", ValueMode);
                    context.SetVariable(name + "_EndpointDistances", endpointDistances);
                    // The parallel flag uses the same helper test as Infinite mode, so it matches
                    // the branch that mode takes.
                    context.SetVariable(name + "_Parallel", VisionGeometryNodeHelpers.AreParallel(line1, line2));
                }

                Logger?.Debug($"线线距离完成: mode={ValueMode}, distance={distance:F4}");
                return Task.FromResult(Success(distance, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"线线距离失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// Mode names are compared case-insensitively. Any value other than Infinite, Min or Max
        /// falls through to Average.
        /// </summary>
        private double ResolveDistance(VisionLine line1, VisionLine line2, IReadOnlyList<double> endpointDistances)
        {
            if (string.Equals(ValueMode, "Infinite", StringComparison.OrdinalIgnoreCase))
                return VisionGeometryNodeHelpers.AreParallel(line1, line2)
                    ? VisionGeometryNodeHelpers.PointToLineDistance(line1.Start, line2)
                    : 0;
            if (string.Equals(ValueMode, "Min", StringComparison.OrdinalIgnoreCase)) return endpointDistances.Min();
            if (string.Equals(ValueMode, "Max", StringComparison.OrdinalIgnoreCase)) return endpointDistances.Max();
            // This is the mean of all four; for example, endpoint distances 2, 4, 6 and 8 give 5.
            return endpointDistances.Average();
        }
    }
}
