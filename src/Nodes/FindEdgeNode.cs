/*
 * Locates a single edge point in an image through an injected IImageGeometryDetector and routes
 * the flow to Found or NotFound. ExecuteAsync maps the direction and polarity strings to enums,
 * clamps the threshold and builds an optional rectangular search region into FindEdgeOptions. It
 * then calls the detector and publishes the result with WriteEdgeVariables. If no detector was
 * supplied, a not-found result is published anyway and the node returns Failure.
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
        "FindEdge",
        FlowNodeGroup.Vision,
        "查找边缘",
        Icon = "Filter",
        IconAsset = "NodeAction.png")]
    [Transient]
    public class FindEdgeNode : FlowNodeBase
    {
        /// <summary>
        /// Null when the container supplies no detector; ExecuteAsync checks this before calling
        /// FindEdgeAsync.
        /// </summary>
        private readonly IImageGeometryDetector? _imageGeometryDetector;

        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

        /// <summary>
        /// ResolveDirection maps this string; any value other than the three non-default options
        /// falls back to LeftToRight.
        /// </summary>
        [Param(Label = "搜索方向", Kind = ParamKind.Enum, Group = "模式", Order = 1)]
        [ParamOption("LeftToRight", "从左到右")]
        [ParamOption("RightToLeft", "从右到左")]
        [ParamOption("TopToBottom", "从上到下")]
        [ParamOption("BottomToTop", "从下到上")]
        public string Direction { get; set; } = "LeftToRight";

        /// <summary>
        /// ResolvePolarity maps this string; anything other than "Falling" or "Both" becomes
        /// Rising.
        /// </summary>
        [Param(Label = "边缘极性", Kind = ParamKind.Enum, Group = "模式", Order = 2)]
        [ParamOption("Rising", "上升沿")]
        [ParamOption("Falling", "下降沿")]
        [ParamOption("Both", "双边沿")]
        public string Polarity { get; set; } = "Rising";

        /// <summary>
        /// ExecuteAsync clamps this to 0..255, e.g. 400 is sent to the detector as 255.
        /// </summary>
        [Param(Label = "强度阈值", Group = "阈值", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int Threshold { get; set; } = 30;

        [Param(Label = "ROI X", Group = "ROI", Order = 4)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiX { get; set; } = 0;

        [Param(Label = "ROI Y", Group = "ROI", Order = 5)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiY { get; set; } = 0;

        [Param(Label = "ROI 宽度", Group = "ROI", Order = 6)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiWidth { get; set; } = 0;

        /// <summary>
        /// As with width, a height of 0 disables the ROI, and the detector then receives no search
        /// region.
        /// </summary>
        [Param(Label = "ROI 高度", Group = "ROI", Order = 7)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double RoiHeight { get; set; } = 0;

        [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 8)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public FindEdgeNode(
            ILogService? logger = null,
            IImageGeometryDetector? imageGeometryDetector = null)
            : base(logger)
        {
            Name = "查找边缘";
            _imageGeometryDetector = imageGeometryDetector;
        }

        /// <summary>
        /// One required input and two outputs; ExecuteAsync selects Found or NotFound by the port
        /// name it passes to Success.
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
                // Options are built before the detector check so they can be published in the
                // _Options variable even when detection does not run.
                var options = new FindEdgeOptions
                {
                    Direction = ResolveDirection(Direction),
                    Polarity = ResolvePolarity(Polarity),
                    Threshold = Math.Clamp(Threshold, 0, 255),
                    SearchRegion = CreateSearchRegion()
                };

                // Writes a not-found result so the suffixed variables reflect the skipped
                // detection, then logs a warning and fails the node.
                if (_imageGeometryDetector == null)
                {
                    WriteEdgeVariables(context, ResultVariable, new FindEdgeResult
                    {
                        Found = false,
                        Message = "边缘查找不可用，检测未执行。"
                    }, options);
                    Logger?.Warn("边缘查找不可用，检测未执行。");
                    return Failure("边缘查找不可用，检测未执行。");
                }

                // The cancellation token reaches the detector; a resulting exception is caught
                // below and returned as Failure.
                var result = await _imageGeometryDetector.FindEdgeAsync(image, options, ct);
                WriteEdgeVariables(context, ResultVariable, result, options);
                Logger?.Debug(result.Found
                    ? $"查找边缘完成: ({result.EdgePoint.X:F2}, {result.EdgePoint.Y:F2}), strength={result.Strength:F2}"
                    : "查找边缘未找到: " + result.Message);

                // Not finding an edge is a Success on NotFound; Failure is kept for a missing
                // detector or an exception.
                return result.Found ? Success(result, "Found") : Success(result, "NotFound");
            }
            catch (Exception ex)
            {
                Logger?.Error($"查找边缘失败: {ex.Message}");
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// Returns null unless both RoiWidth and RoiHeight are positive; RoiX and RoiY are passed
        /// through unchecked.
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
        /// Returns at once when no result variable is set. Otherwise, for a name "e1" it writes e1
        /// (the whole result), e1_Found, e1_X, e1_Y, e1_Strength, e1_Options and e1_Error.
        /// </summary>
        private static void WriteEdgeVariables(
            IFlowContext context,
            ResourceValue resultVariable,
            FindEdgeResult result,
            FindEdgeOptions options)
        {
            if (resultVariable.IsEmpty) return;
            var name = context.ResolveVariableName(resultVariable, string.Empty);
            context.SetVariable(name, result);
            context.SetVariable($"{name}_Found", result.Found);
            // The point is written whether or not an edge was found, so consumers should test
            // _Found before trusting _X and _Y.
            context.SetVariable($"{name}_X", result.EdgePoint.X);
            context.SetVariable($"{name}_Y", result.EdgePoint.Y);
            context.SetVariable($"{name}_Strength", result.Strength);
            context.SetVariable($"{name}_Options", options);
            context.SetVariable($"{name}_Error", result.Message);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "lefttoright", an empty string or any typo all
        /// give LeftToRight.
        /// </summary>
        private static VisionEdgeSearchDirection ResolveDirection(string direction)
        {
            return direction switch
            {
                "RightToLeft" => VisionEdgeSearchDirection.RightToLeft,
                "TopToBottom" => VisionEdgeSearchDirection.TopToBottom,
                "BottomToTop" => VisionEdgeSearchDirection.BottomToTop,
                _ => VisionEdgeSearchDirection.LeftToRight
            };
        }

        /// <summary>
        /// Same exact matching as ResolveDirection, so any unrecognised polarity falls back to
        /// Rising.
        /// </summary>
        private static VisionEdgePolarity ResolvePolarity(string polarity)
        {
            return polarity switch
            {
                "Falling" => VisionEdgePolarity.Falling,
                "Both" => VisionEdgePolarity.Both,
                _ => VisionEdgePolarity.Rising
            };
        }
    }
}
