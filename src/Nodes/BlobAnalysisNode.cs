/*
 * Finds blobs in an input image using a threshold, an area window and 4- or 8-connectivity, then
 * routes the flow by whether any blob was found. ExecuteAsync loads the image from the InputImage
 * reference and passes it through ToGray8 and FindBlobs of VisionNodeImageOps. It picks the
 * largest blob by area and optionally writes the blob list and the largest blob's figures to
 * context variables. It succeeds on Found or NotFound, and any exception along the way becomes a
 * failure result.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Holds one blob's label, pixel area, center point and bounding rectangle.
/// </summary>
public sealed record BlobAnalysisResult(int Label, int Area, VisionPoint Center, VisionRect Bounds);

[Transient]
[FlowNode("BlobAnalysis", FlowNodeGroup.Algorithm, "Blob分析", Icon = "Search", IconAsset = "NodeAction.png")]
public sealed class BlobAnalysisNode : FlowNodeBase
{
    [Param(Label = "输入图像", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "结果变量", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    /// <summary>
    /// Gray level handed to FindBlobs; the parameter range allows 0 to 255.
    /// </summary>
    [Param(Label = "阈值", Group = "阈值", Order = 2)]
    [ParamRange(0, 255, Step = 1)]
    public int Threshold { get; set; } = 128;

    /// <summary>
    /// MinArea and MaxArea are passed together to FindBlobs as the area window.
    /// </summary>
    [Param(Label = "最小面积", Group = "过滤", Order = 3)]
    [ParamRange(1, 100000000, Step = 1, Unit = "px")]
    public int MinArea { get; set; } = 20;

    [Param(Label = "最大面积", Group = "过滤", Order = 4)]
    [ParamRange(1, 100000000, Step = 1, Unit = "px")]
    public int MaxArea { get; set; } = 1000000;

    [Param(Label = "连接方式", Kind = ParamKind.Choice, Group = "模式", Order = 5)]
    [ParamOption("Four", "4 邻域")]
    [ParamOption("Eight", "8 邻域")]
    public string Connectivity { get; set; } = "Eight";

    public BlobAnalysisNode(ILogService? logger = null) : base(logger)
    {
        Name = "Blob分析";
    }

    /// <summary>
    /// Declares one input and the two outputs that ExecuteAsync picks by name, so a renamed port
    /// here needs the same change in the Success call.
    /// </summary>
    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), true));
        _outputPorts.Add(new FlowPort("Found", typeof(object), false));
        _outputPorts.Add(new FlowPort("NotFound", typeof(object), false));
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            var image = VisionNodeImageOps.ToGray8(VisionNodeImageOps.GetImage(context, InputImage));
            // Only a Connectivity equal to Eight, ignoring case, passes true; Four or any other
            // text passes false.
            var blobs = VisionNodeImageOps.FindBlobs(image, Threshold, MinArea, MaxArea,
                string.Equals(Connectivity, "Eight", StringComparison.OrdinalIgnoreCase));
            // The largest area wins; OrderByDescending is stable, so among equal areas the blob
            // listed first by FindBlobs is kept.
            var best = blobs.OrderByDescending(item => item.Area).FirstOrDefault();

            if (!ResultVariable.IsEmpty)
            {
                var key = ResultVariable.ResolveVariableName(context);
                // The bare key holds the whole blob list, so downstream nodes see every blob, not
                // only the largest.
                context.SetVariable(key, blobs);
                context.SetVariable($"{key}_Count", blobs.Count);
                context.SetVariable($"{key}_Found", best is not null);
                // Area, center and bounds are written only when a blob exists; with none, only the
                // list, a count of 0 and Found=false are set.
                if (best is not null)
                {
                    context.SetVariable($"{key}_Area", best.Area);
                    context.SetVariable($"{key}_X", best.Center.X);
                    context.SetVariable($"{key}_Y", best.Center.Y);
                    context.SetVariable($"{key}_Bounds", best.Bounds);
                }
            }

            // The blob list is the output value on both ports; an empty list selects NotFound.
            return Task.FromResult(Success(blobs, blobs.Count > 0 ? "Found" : "NotFound"));
        }
        catch (Exception ex)
        {
            Logger?.Error($"Blob分析失败: {ex.Message}");
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
