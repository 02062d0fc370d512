/*
 * Provides pixel-level image nodes for the flow: arithmetic between two grayscale images or
 * between an image and a constant, conversion or copy, blurring, and inversion. Most of these
 * nodes read input through VisionNodeImageOps.GetImage, work on 8-bit grayscale data and write the
 * result back with VisionNodeImageOps.SetImage before returning it on the "Out" port. The filter
 * node differs: it reads its input by path from the context, requires an injected
 * IImagePreprocessor for both conversion and blurring, and publishes its output and that image's
 * properties through ImageNodeVariables. Exceptions inside each node become failure results that
 * carry the exception message.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Controls;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Combines image A pixel by pixel with image B, or with Constant when B is not set.
/// </summary>
[Transient]
[FlowNode("ImageArithmetic", FlowNodeGroup.ImageProcessing, "图像运算", Icon = "Math", IconAsset = "NodeAction.png")]
public sealed class ImageArithmeticNode : FlowNodeBase
{
    [Param(Label = "输入图像 A", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImageA { get; set; } = ResourceValue.Empty;

    [Param(Label = "输入图像 B", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 1)]
    public ResourceValue InputImageB { get; set; } = ResourceValue.Empty;

    [Param(Label = "输出图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 2, Required = true)]
    public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "运算", Kind = ParamKind.Option, Group = "模式", Order = 3)]
    [ParamOption("Add", "加")]
    [ParamOption("Subtract", "减")]
    [ParamOption("Multiply", "乘")]
    [ParamOption("AbsDiff", "绝对差")]
    [ParamOption("And", "与")]
    [ParamOption("Or", "或")]
    [ParamOption("Xor", "异或")]
    public string Operation { get; set; } = "Add";

    /// <summary>
    /// The value is clamped again to 0–255 at run time, so an out-of-range value stored in the flow
    /// still pairs each pixel with a byte-sized operand.
    /// </summary>
    [Param(Label = "常量", Group = "参数", Order = 4, Description = "未指定图像 B 时使用")]
    [ParamRange(0, 255, Step = 1)]
    public int Constant { get; set; } = 0;

    public ImageArithmeticNode(ILogService? logger = null) : base(logger)
    {
        Name = "图像运算";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Both inputs are converted to Gray8 first, so the two data arrays can be walked with
            // a single index.
            var imageA = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImageA));
            var imageB = InputImageB.IsEmpty ? null : VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImageB));
            // Only width and height are compared. The loop below then indexes B using A's data
            // length.
            if (imageB is not null && (imageB.Width != imageA.Width || imageB.Height != imageA.Height))
                throw new InvalidOperationException("图像 A/B 尺寸不一致。");

            // The output gets a new buffer of A's length, so the loop writes into fresh memory
            // rather than into A's data.
            var output = VisionNodeImageOps.CloneMetadata(imageA);
            output.Data = new byte[imageA.Data.Length];
            var constant = Math.Clamp(Constant, 0, 255);
            for (var i = 0; i < imageA.Data.Length; i++)
            {
                var left = imageA.Data[i];
                // When there is no image B, every pixel is paired with the clamped constant.
                var right = imageB?.Data[i] ?? constant;
                // Matching is case-sensitive, and any unrecognised name, including "Add", falls
                // through to saturated addition: 200 + 100 = 300 clamps to 255. Subtract saturates
                // at zero, so 50 − 80 gives 0. Multiply rescales by 255 with integer division, so
                // 200 × 128 / 255 gives 100. The bitwise results and the absolute difference of
                // two bytes already fit in a byte.
                output.Data[i] = Operation switch
                {
                    "Subtract" => (byte)Math.Clamp(left - right, 0, 255),
                    "Multiply" => (byte)Math.Clamp(left * right / 255, 0, 255),
                    "AbsDiff" => (byte)Math.Abs(left - right),
                    "And" => (byte)(left & right),
                    "Or" => (byte)(left | right),
                    "Xor" => (byte)(left ^ right),
                    _ => (byte)Math.Clamp(left + right, 0, 255),
                };
            }

            VisionNodeImageOps.SetImage(context, OutputImage, output);
            return Task.FromResult(Success(output, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"图像运算失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
}

/// <summary>
/// Copies the input image or converts it to Gray8.
/// </summary>
[Transient]
[FlowNode("ImageConvert", FlowNodeGroup.ImageProcessing, "图像转换", Icon = "Image", IconAsset = "NodeAction.png")]
public sealed class ImageConvertNode : FlowNodeBase
{
    /// <summary>
    /// This is optional. When it is absent, grayscale conversion falls back to
    /// VisionNodeImageOps.ToGray8.
    /// </summary>
    private readonly IImagePreprocessor? _imagePreprocessor;

    [Param(Label = "输入图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "输出图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
    public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "转换类型", Kind = ParamKind.Option, Group = "模式", Order = 2)]
    [ParamOption("Gray8", "转灰度")]
    [ParamOption("Clone", "复制")]
    public string ConvertType { get; set; } = "Gray8";

    public ImageConvertNode(ILogService? logger = null, IImagePreprocessor? imagePreprocessor = null) : base(logger)
    {
        Name = "图像转换";
        _imagePreprocessor = imagePreprocessor;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            var input = VisionNodeImageOps.GetImage(context, InputImage);
            // Only "Clone", in any letter case, makes a copy. Every other ConvertType value
            // converts to Gray8, first through the preprocessor and, when the preprocessor is
            // missing or returns null, through the built-in conversion.
            var output = string.Equals(ConvertType, "Clone", StringComparison.OrdinalIgnoreCase)
                ? VisionNodeImageOps.Clone(input)
                : _imagePreprocessor?.ConvertPixelFormat(input, VisionImagePixelFormat.Gray8) ?? VisionNodeImageOps.ToGray8(input);
            VisionNodeImageOps.SetImage(context, OutputImage, output);
            return Task.FromResult(Success(output, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"图像转换失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
}

/// <summary>
/// Blurs an image after making sure it is Gray8.
/// </summary>
[Transient]
[FlowNode("ImageFilter", FlowNodeGroup.ImageProcessing, "图像滤波", Icon = "Filter", IconAsset = "ImgMotionFunction.png")]
public class ImageFilterNode : FlowNodeBase
{
    private readonly IImagePreprocessor? _imagePreprocessor;

    [Param(Label = "输入图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "输出图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
    public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "滤波类型", Kind = ParamKind.Option, Group = "模式", Order = 2)]
    [ParamOption("Gaussian", "高斯")]
    [ParamOption("Median", "中值")]
    [ParamOption("Mean", "均值")]
    [ParamOption("Bilateral", "双边")]
    public string FilterType { get; set; } = "Gaussian";

    /// <summary>
    /// The value is halved before use; see the Blur call below.
    /// </summary>
    [Param(Label = "核大小", Group = "参数", Order = 3)]
    [ParamRange(1, 99, Step = 2, Unit = "px")]
    public int KernelSize { get; set; } = 3;

    public ImageFilterNode(ILogService? logger = null, IImagePreprocessor? imagePreprocessor = null)
        : base(logger)
    {
        Name = "图像滤波";
        _imagePreprocessor = imagePreprocessor;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug($"图像滤波: {FilterType}, 核大小: {KernelSize}");
        // A missing input is reported as a failure before the try block, so this path and the null
        // image path below do not log an error.
        if (InputImage.IsEmpty)
            return Task.FromResult(Failure("未指定输入图像变量"));

        // The image is read directly by its path and typed as CapturedImage. The null check below
        // covers the case where no usable image comes back.
        var inputImage = context.GetVariable<CapturedImage>(InputImage.Path);

        if (inputImage == null)
        {
            return Task.FromResult(Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。"));
        }

        try
        {
            // Unlike the convert node, this node has no fallback: without a preprocessor it fails.
            var preprocessor = _imagePreprocessor ?? throw new InvalidOperationException("图像预处理不可用，处理未执行。");
            var gray = EnsureGray8(inputImage, preprocessor);
            // The kernel size is halved into a double, so 3 becomes 1.5 and 1 becomes 0.5.
            // Math.Max keeps a negative setting at 0.
            var output = preprocessor.Blur(gray, Math.Max(0, KernelSize / 2d));
            // Output variables are written only when an output is chosen, under the name given by
            // ResolveNameOrDisplay.
            if (!OutputImage.IsEmpty)
            {
                ImageNodeVariables.Set(context, OutputImage.ResolveNameOrDisplay(context), output);
            }

            Logger?.Debug($"{FilterType}滤波完成");
            return Task.FromResult(Success(output, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"图像滤波失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }

    /// <summary>
    /// Returns the image unchanged only when its format, channel count and bit depth all match
    /// 8-bit single-channel gray. Any mismatch triggers a conversion through the preprocessor.
    /// </summary>
    private static CapturedImage EnsureGray8(CapturedImage image, IImagePreprocessor preprocessor)
    {
        return image.PixelFormat == VisionImagePixelFormat.Gray8 && image.Channels == 1 && image.BitsPerPixel == 8
            ? image
            : preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Gray8);
    }
}

/// <summary>
/// Publishes an image under key, and its raw bytes, size, pixel format name and source path under
/// suffixed keys. A null source path is stored as an empty string, so key_SourcePath always holds a
/// string.
/// </summary>
internal static class ImageNodeVariables
{
    public static void Set(IFlowContext context, string key, CapturedImage image)
    {
        context.SetVariable(key, image);
        context.SetVariable(key + "_Data", image.Data);
        context.SetVariable(key + "_Width", image.Width);
        context.SetVariable(key + "_Height", image.Height);
        context.SetVariable(key + "_PixelFormat", image.PixelFormat.ToString());
        context.SetVariable(key + "_SourcePath", image.SourcePath ?? string.Empty);
    }
}

/// <summary>
/// Inverts a grayscale image.
/// </summary>
[Transient]
[FlowNode("ImageInvert", FlowNodeGroup.ImageProcessing, "图像反相", Icon = "Image", IconAsset = "NodeAction.png")]
public sealed class ImageInvertNode : FlowNodeBase
{
    [Param(Label = "输入图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "输出图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
    public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

    public ImageInvertNode(ILogService? logger = null) : base(logger)
    {
        Name = "图像反相";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // The input is converted to Gray8 first, so the inversion works on one byte per pixel
            // whatever the source format.
            var input = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImage));
            var output = VisionNodeImageOps.CloneMetadata(input);
            output.Data = new byte[input.Data.Length];
            // Each gray value v becomes 255 − v; for example, 30 becomes 225, so black and white
            // swap.
            for (var i = 0; i < input.Data.Length; i++)
                output.Data[i] = (byte)(255 - input.Data[i]);

            VisionNodeImageOps.SetImage(context, OutputImage, output);
            return Task.FromResult(Success(output, "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"图像反相失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
