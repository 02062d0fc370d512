/*
 * Crops a rectangular region of interest out of an image held in a flow variable. The input is
 * looked up by its resource path, and a rectangle built from X, Y, Width and Height is passed to
 * the injected image preprocessor. The crop is stored under the output variable's resolved name
 * and returned on the Out port. A missing input, a non-image value or an absent preprocessor ends
 * in a failure result, not an exception.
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
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>ROI裁剪节点</summary>
    [Transient]
    [FlowNode("ImageRoi", FlowNodeGroup.Image, "ROI裁剪",
        Icon = "Frame",
        IconAsset = "ImgMotionFunction.png")]
    public class ImageRoiNode : FlowNodeBase
    {
        /// <summary>
        /// Optional dependency. When it is not supplied, execution fails with a message and no crop
        /// is made.
        /// </summary>
        private readonly IImagePreprocessor _imagePreprocessor;

        /// <summary>输入图像变量名</summary>
        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入",Order =0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;
 
        /// <summary>输出图像变量名</summary>
        [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
        public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

        /// <summary>X起点坐标</summary>
        [Param(Label = "X 起点", Group = "ROI", Order = 2)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public int X { get; set; } = 0;

        /// <summary>Y起点坐标</summary>
        [Param(Label = "Y 起点", Group = "ROI", Order = 3)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public int Y { get; set; } = 0;

        /// <summary>宽度</summary>
        [Param(Label = "宽度", Group = "ROI", Order = 4)]
        [ParamRange(1, 100000, Step = 1, Unit = "px")]
        public int Width { get; set; } = 100;

        /// <summary>高度</summary>
        [Param(Label = "高度", Group = "ROI", Order = 5)]
        [ParamRange(1, 100000, Step = 1, Unit = "px")]
        public int Height { get; set; } = 100;

        /// <summary>创建ROI裁剪节点实例</summary>
        public ImageRoiNode(ILogService logger = null, IImagePreprocessor imagePreprocessor = null) : base(logger)
        {
            Name = "ROI裁剪";
            _imagePreprocessor = imagePreprocessor;
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            Logger?.Debug($"ROI裁剪: ({X},{Y}) {Width}x{Height}");

            // These checks run before the try block, so these two cases return failures without an
            // error log entry.
            if (InputImage.IsEmpty)
                return Task.FromResult(Failure("未指定输入图像变量"));

            // The input is read by its raw path, while the output below is written under its
            // resolved name.
            var inputImage = context.GetVariable<CapturedImage>(InputImage.Path);
            if (inputImage == null)
                return Task.FromResult(Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。"));

            try
            {
                var preprocessor = _imagePreprocessor
                    ?? throw new InvalidOperationException("图像预处理不可用，处理未执行。");
                // X, Y, Width and Height are passed as given, with no check against the image size
                // here. How a rectangle reaching past the image edge is handled is up to the
                // preprocessor.
                var roi = preprocessor.Crop(inputImage, new VisionRegion
                {
                    Shape = VisionRegionShape.Rectangle,
                    Bounds = new VisionRect(X, Y, Width, Height)
                });

                // The output parameter is marked required, but an empty one only skips storing.
                // The crop is still returned as the result.
                if (!OutputImage.IsEmpty)
                {
                    ImageNodeVariables.Set(
                        context,
                        OutputImage.ResolveNameOrDisplay(context),
                        roi);
                }

                Logger?.Debug($"ROI裁剪完成: {roi.Width}x{roi.Height}");
                return Task.FromResult(Success(roi, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"ROI裁剪失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
