/*
 * Reads an image from the flow context, converts it to 8-bit grey and linearly stretches its
 * values so the darkest source pixel maps to TargetMin and the brightest to TargetMax. The
 * stretched copy is written to the output variable along with the source minimum and maximum, and
 * is returned as the node's result. Any exception, including one from an empty pixel buffer,
 * becomes a failure result.
 */
using System;
using System.Linq;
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
    /// <summary>灰度归一化节点。</summary>
    [Transient]
    [FlowNode("ImageNormalize", FlowNodeGroup.Image, "灰度归一化", Icon = "Image", IconAsset = "NodeAction.png")]
    public sealed class ImageNormalizeNode : FlowNodeBase
    {
        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

        [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
        public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

        [Param(Label = "目标最小值", Group = "参数", Order = 2)]
        [ParamRange(0, 255, Step = 1)]
        public int TargetMin { get; set; } = 0;

        [Param(Label = "目标最大值", Group = "参数", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int TargetMax { get; set; } = 255;

        public ImageNormalizeNode(ILogService logger = null) : base(logger) { Name = "灰度归一化"; }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                var input = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImage));
                // Min and Max throw on an empty pixel buffer, and the catch below turns that into
                // a Failure.
                var sourceMin = input.Data.Min();
                var sourceMax = input.Data.Max();
                var targetMin = Math.Clamp(TargetMin, 0, 255);
                var targetMax = Math.Clamp(TargetMax, 0, 255);
                // Reversed limits are swapped, so TargetMin 200 and TargetMax 50 give the range
                // 50..200 instead of an inverted ramp.
                if (targetMax < targetMin) (targetMin, targetMax) = (targetMax, targetMin);
                var output = VisionNodeImageOps.CloneMetadata(input);
                output.Data = new byte[input.Data.Length];
                // A flat image has sourceMax equal to sourceMin. The floor of 1 avoids a division
                // by zero and sends every pixel to targetMin.
                var sourceRange = Math.Max(1, sourceMax - sourceMin);
                for (var i = 0; i < input.Data.Length; i++)
                {
                    // Integer arithmetic truncates. With source 50..150 and target 0..255, a pixel
                    // of 100 gives 0 + 50 * 255 / 100 = 127.
                    var value = targetMin + (input.Data[i] - sourceMin) * (targetMax - targetMin) / sourceRange;
                    output.Data[i] = (byte)Math.Clamp(value, 0, 255);
                }

                VisionNodeImageOps.SetImage(context, OutputImage, output);
                // The measured source range is stored under the output resource with the
                // _SourceMin and _SourceMax suffixes.
                context.SetVariable(OutputImage, "_SourceMin", sourceMin);
                context.SetVariable(OutputImage, "_SourceMax", sourceMax);
                return Task.FromResult(Success(output, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"灰度归一化失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
