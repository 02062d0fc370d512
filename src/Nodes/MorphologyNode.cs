/*
 * Converts the input image to 8-bit grayscale and applies one of five morphological operations
 * with a radius of half the kernel size. The result is stored in the output variable and returned
 * on the "Out" port. Operation names are matched case-sensitively, and any unrecognized name falls
 * through to opening. Any exception becomes a logged failure result.
 */
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// 对输入图像执行形态学变换。
/// </summary>
[Transient, FlowNode("Morphology", FlowNodeGroup.ImageProcessing, "形态学", Icon = "Filter", IconAsset = "NodeAction.png")]
public sealed class MorphologyNode : FlowNodeBase
{
    /// <summary>输入图像变量名。</summary>
    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Required = true, Order = 0, Group = "输入")]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    /// <summary>输出图像变量名。</summary>
    [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Required = true, Order = 1, Group = "输出")]
    public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

    /// <summary>操作类型。</summary>
    [Param(Label = "操作", Kind = ParamKind.Enum, Order = 2, Group = "模式")]
    [ParamOption("Erode", "腐蚀")]
    [ParamOption("Dilate", "膨胀")]
    [ParamOption("Open", "开运算")]
    [ParamOption("Close", "闭运算")]
    [ParamOption("Gradient", "形态学梯度")]
    public string Operation { get; set; } = "Open";

    /// <summary>核大小。</summary>
    [Param(Label = "核大小", Order = 3, Group = "参数")]
    [ParamRange(1, 99, Step = 2, Unit = "px")]
    public int KernelSize { get; set; } = 3;

    /// <summary>迭代次数。</summary>
    [Param(Label = "迭代次数", Order = 4, Group = "参数")]
    [ParamRange(1, 20, Step = 1)]
    public int Iterations { get; set; } = 1;

    /// <summary>创建 <see cref="MorphologyNode"/> 实例。</summary>
    public MorphologyNode(ILogService? logger = null) : base(logger)
    {
        Name = "形态学";
    }

    /// <summary>
    /// 形态学执行。
    /// </summary>
    /// <param name="context">执行上下文。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>节点执行结果，含处理后的图像。</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // All operations below run on the grayscale copy, whatever format the input image has.
            var image = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImage));
            // Integer division turns the size into a radius: 3 gives 1, 4 gives 2 and 1 gives 0.
            // Math.Max keeps a negative size such as -3 at radius 0.
            var radius = Math.Max(0, KernelSize / 2);
            // Iterations are clamped to the same 1–20 range as the parameter, so 0 still runs
            // once.
            var count = Math.Clamp(Iterations, 1, 20);
            // Close and the default Open repeat the full pair on each iteration, so two iterations
            // of Close run dilate, erode, dilate, erode rather than two dilations followed by two
            // erosions. Gradient ignores the iteration count and subtracts a single erosion from a
            // single dilation.
            var result = Operation switch
            {
                "Erode" => VisionNodeImageOps.Repeat(image, count, item => VisionNodeImageOps.Erode(item, radius)),
                "Dilate" => VisionNodeImageOps.Repeat(image, count, item => VisionNodeImageOps.Dilate(item, radius)),
                "Close" => VisionNodeImageOps.Repeat(image, count, item =>
                    VisionNodeImageOps.Erode(VisionNodeImageOps.Dilate(item, radius), radius)),
                "Gradient" => VisionNodeImageOps.Subtract(
                    VisionNodeImageOps.Dilate(image, radius),
                    VisionNodeImageOps.Erode(image, radius)),
                _ => VisionNodeImageOps.Repeat(image, count, item =>
                    VisionNodeImageOps.Dilate(VisionNodeImageOps.Erode(item, radius), radius))
            };
            // The output variable is set before the success result is returned, so a failure here
            // returns no image.
            VisionNodeImageOps.SetImage(context, OutputImage, result);
            return Task.FromResult(Success(result, "Out"));
        }
        catch (Exception ex)
        {
            // Failures from reading, converting or writing the image all end here and are returned
            // with the exception message.
            Logger?.Error("形态学处理失败: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
