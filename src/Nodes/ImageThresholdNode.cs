using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>图像二值化节点</summary>
    [Transient]
    [FlowNode("ImageThreshold", FlowNodeGroup.Image, "图像二值化",
        Icon = "Threshold",
        IconAsset = "ImgMotionFunction.png")]
    public class ImageThresholdNode : FlowNodeBase
    {
        private readonly IImagePreprocessor _imagePreprocessor;

        /// <summary>输入图像变量名</summary>
        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;
 
        /// <summary>输出图像变量名</summary>
        [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
        public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

        /// <summary>阈值类型：Binary, BinaryInv, Otsu, Adaptive</summary>
        [Param(Label = "阈值类型", Kind = ParamKind.Enum, Group = "模式", Order = 2)]
        [ParamOption("Binary", "二值")]
        [ParamOption("BinaryInv", "反向二值")]
        [ParamOption("Otsu", "Otsu 自适应")]
        [ParamOption("Adaptive", "局部自适应")]
        public string ThresholdType { get; set; } = "Binary";

        /// <summary>阈值 (0-255)</summary>
        [Param(Label = "阈值", Group = "阈值", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int ThresholdValue { get; set; } = 128;

        /// <summary>最大值 (0-255)</summary>
        [Param(Label = "最大值", Group = "阈值", Order = 4)]
        [ParamRange(0, 255, Step = 1)]
        public int MaxValue { get; set; } = 255;

        /// <summary>创建图像二值化节点实例</summary>
        public ImageThresholdNode(ILogService logger = null, IImagePreprocessor imagePreprocessor = null) : base(logger)
        {
            Name = "图像二值化";
            _imagePreprocessor = imagePreprocessor;
        }

        /// <summary>
        /// Thresholds the input after converting it to 8-bit grey. ThresholdType is only logged;
        /// the call passes just the threshold value and the maximum value, so every mode runs the
        /// same Threshold call.
        /// </summary>
        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            Logger?.Debug($"图像二值化: {ThresholdType}, 阈值: {ThresholdValue}");

            if (InputImage.IsEmpty)
                return Task.FromResult(Failure("未指定输入图像变量"));

            var inputImage = context.GetVariable<CapturedImage>(InputImage.Path);
            if (inputImage == null)
                return Task.FromResult(Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。"));

            try
            {
                var preprocessor = _imagePreprocessor
                    ?? throw new InvalidOperationException("图像预处理不可用，处理未执行。");
                // Threshold is always fed an 8-bit single-channel image, and conversion is skipped
                // when the input already is one.
                var sourceImage = EnsureGray8(inputImage, preprocessor);

                CapturedImage resultImage = preprocessor.Threshold(
                    sourceImage,
                    ThresholdValue,
                    MaxValue);

                // As with the crop node, storing is optional but the result is always returned on
                // "Out".
                if (!OutputImage.IsEmpty)
                {
                    ImageNodeVariables.Set(
                        context,
                        OutputImage.ResolveNameOrDisplay(context),
                        resultImage);
                }

                Logger?.Debug("二值化完成");
                return Task.FromResult(Success(resultImage, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"图像二值化失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// All three checks must agree before the image is passed through. A Gray8-labelled image
        /// with a different channel count or bit depth is still converted.
        /// </summary>
        private static CapturedImage EnsureGray8(CapturedImage image, IImagePreprocessor preprocessor)
        {
            return image.PixelFormat == VisionImagePixelFormat.Gray8 &&
                   image.Channels == 1 &&
                   image.BitsPerPixel == 8
                ? image
                : preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Gray8);
        }
    }
}
