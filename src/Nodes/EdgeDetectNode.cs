/*
 * Runs an edge filter on an image variable. The input is read from the context, converted to 8-bit
 * gray, and passed to VisionNodeImageOps.Edge with the chosen method name and the clamped
 * threshold. The result is stored in the output variable and returned on Out. Any exception
 * becomes a Failure carrying its message.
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

namespace Plugin.FlowNodes.Vision.Nodes
{
    [FlowNode(
        "EdgeDetect",
        FlowNodeGroup.Vision,
        "边缘检测",
        Icon = "Filter",
        IconAsset = "NodeAction.png")]
    [Transient]
    public sealed class EdgeDetectNode : FlowNodeBase
    {
        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

        [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
        public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

        /// <summary>
        /// The method string is passed to Edge as is; how an unlisted name is handled is left to
        /// VisionNodeImageOps.
        /// </summary>
        [Param(Label = "算法", Kind = ParamKind.Enum, Group = "模式", Order = 2)]
        [ParamOption("Sobel", "Sobel")]
        [ParamOption("Prewitt", "Prewitt")]
        [ParamOption("Laplacian", "Laplacian")]
        public string Method { get; set; } = "Sobel";

        /// <summary>
        /// ExecuteAsync clamps this to 0..255 whatever value is set, e.g. 300 becomes 255 and -5
        /// becomes 0.
        /// </summary>
        [Param(Label = "阈值", Group = "阈值", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int Threshold { get; set; } = 40;

        public EdgeDetectNode(ILogService? logger = null)
            : base(logger)
        {
            Name = "边缘检测";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                // The gray conversion runs before Edge, so the filter always receives an 8-bit
                // gray image even when the input is colour.
                var image = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImage));
                var output = VisionNodeImageOps.Edge(image, Method, Math.Clamp(Threshold, 0, 255));
                VisionNodeImageOps.SetImage(context, OutputImage, output);
                return Task.FromResult(Success(output, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"边缘检测失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
