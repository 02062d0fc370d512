/*
 * Searches an image for a circle through an injected IImageGeometryDetector and routes the flow to
 * Found or NotFound. ExecuteAsync normalises the radius range and threshold, builds an optional
 * rectangular search region, and calls the detector. WriteCircleVariables then publishes the
 * result under the chosen variable name. When no detector was supplied, an unsuccessful result is
 * still published, so the suffixed variables exist, and the node returns Failure.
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
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    [FlowNode(
        "FindCircle",
        FlowNodeGroup.Vision,
        "查找圆",
        Icon = "Target",
        IconAsset = "NodeAction.png")]
    [Transient]
    public class FindCircleNode : FlowNodeBase
    {
        /// <summary>
        /// Null when the container supplies no detector; ExecuteAsync checks this before any
        /// detection runs.
        /// </summary>
        private readonly IImageGeometryDetector? _imageGeometryDetector;

        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

        [Param(Label = "最小半径", Group = "参数", Order = 1)]
        [ParamRange(1, 100000, Step = 1, Unit = "px")]
        public int MinRadius { get; set; } = 10;

        [Param(Label = "最大半径", Group = "参数", Order = 2)]
        [ParamRange(1, 100000, Step = 1, Unit = "px")]
        public int MaxRadius { get; set; } = 100;

        [Param(Label = "边缘阈值", Group = "阈值", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int EdgeThreshold { get; set; } = 30;

        [Param(Label = "ROI X", Group = "ROI", Order = 4)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiX { get; set; } = 0;

        [Param(Label = "ROI Y", Group = "ROI", Order = 5)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiY { get; set; } = 0;

        /// <summary>
        /// The ROI is used only when both RoiWidth and RoiHeight are positive; the defaults of 0
        /// mean no search region is passed.
        /// </summary>
        [Param(Label = "ROI 宽度", Group = "ROI", Order = 6)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiWidth { get; set; } = 0;

        [Param(Label = "ROI 高度", Group = "ROI", Order = 7)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiHeight { get; set; } = 0;

        [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 8)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public FindCircleNode(
            ILogService? logger = null,
            IImageGeometryDetector? imageGeometryDetector = null)
            : base(logger)
        {
            Name = "查找圆";
            _imageGeometryDetector = imageGeometryDetector;
        }

        /// <summary>
        /// One required input and two outputs; the port name given to Success in ExecuteAsync
        /// selects which branch the flow follows.
        /// </summary>
        protected override void InitializePorts()
        {
            _inputPorts.Add(new FlowPort("In", typeof(object), isRequired: true));
            _outputPorts.Add(new FlowPort("Found", typeof(object)));
            _outputPorts.Add(new FlowPort("NotFound", typeof(object)));
        }

        public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                var image = VisionNodeImageOps.GetImage(context, InputImage);
                // Swaps an inverted range and enforces a floor of 1. For example, Min 50 and Max
                // 20 give 20..50, and Min 0 with Max 0 gives 1..1.
                var minRadius = Math.Max(1, Math.Min(MinRadius, MaxRadius));
                var maxRadius = Math.Max(minRadius, Math.Max(MinRadius, MaxRadius));
                var options = new FindCircleOptions
                {
                    MinRadiusInPixels = minRadius,
                    MaxRadiusInPixels = maxRadius,
                    EdgeThreshold = Math.Clamp(EdgeThreshold, 0, 255),
                    SearchRegion = CreateSearchRegion()
                };

                // Without a detector, the not-found result and options are still written, so
                // downstream readers of the variables see Found=false and the message.
                if (_imageGeometryDetector == null)
                {
                    WriteCircleVariables(context, ResultVariable, new FindCircleResult
                    {
                        Found = false,
                        Message = "圆查找不可用，检测未执行。"
                    }, options);
                    Logger?.Warn("圆查找不可用，检测未执行。");
                    return Failure("圆查找不可用，检测未执行。");
                }

                // The cancellation token is passed to the detector; the catch below turns a
                // cancellation exception into Failure as well.
                var result = await _imageGeometryDetector.FindCircleAsync(image, options, ct);
                WriteCircleVariables(context, ResultVariable, result, options);
                Logger?.Debug(result.Found
                    ? $"查找圆完成: center=({result.Circle.Center.X:F2}, {result.Circle.Center.Y:F2}), r={result.Circle.Radius:F2}"
                    : "查找圆未找到: " + result.Message);

                // A missed circle is still a Success, routed to NotFound; only a missing detector
                // or an exception yields Failure.
                return result.Found ? Success(result, "Found") : Success(result, "NotFound");
            }
            catch (Exception ex)
            {
                Logger?.Error($"查找圆失败: {ex.Message}");
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// Returns null unless both sizes are positive, e.g. width 100 with height 0 gives null.
        /// RoiX and RoiY are not checked.
        /// </summary>
        private VisionRegion? CreateSearchRegion()
        {
            return RoiWidth > 0 && RoiHeight > 0
                ? new VisionRegion
                {
                    Shape = VisionRegionShape.Rectangle,
                    Bounds = new VisionRect(RoiX, RoiY, RoiWidth, RoiHeight)
                }
                : null;
        }

        /// <summary>
        /// Writes nothing when no result variable is chosen. Otherwise it stores the whole result
        /// plus suffixed scalars; a name "c1" gives c1_Found, c1_X, c1_Y, c1_Radius, c1_Score,
        /// c1_Options and c1_Error.
        /// </summary>
        private static void WriteCircleVariables(
            IFlowContext context,
            ResourceValue resultVariable,
            FindCircleResult result,
            FindCircleOptions options)
        {
            if (resultVariable.IsEmpty) return;
            var name = context.ResolveVariableName(resultVariable, string.Empty);
            context.SetVariable(name, result);
            context.SetVariable($"{name}_Found", result.Found);
            // Coordinates are written even when Found is false and then come from whatever Circle
            // the result carries, so readers should check _Found first.
            context.SetVariable($"{name}_X", result.Circle.Center.X);
            context.SetVariable($"{name}_Y", result.Circle.Center.Y);
            context.SetVariable($"{name}_Radius", result.Circle.Radius);
            context.SetVariable($"{name}_Score", result.Score);
            context.SetVariable($"{name}_Options", options);
            // The message goes to _Error on both outcomes, so a non-empty _Error does not by
            // itself mean failure.
            context.SetVariable($"{name}_Error", result.Message);
        }
    }
}
