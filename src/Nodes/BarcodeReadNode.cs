/*
 * Decodes barcodes from an image stored in a flow variable and reports the first decoded code.
 * ExecuteAsync reads the image through the InputImage reference and builds reader options from
 * BarcodeType via ResolveBarcodeTypes. It then calls the injected reader under a token that
 * combines the caller's cancellation with an optional TimeoutMs limit. When ResultVariable is set,
 * the content and several suffixed variables go into the context. The node then succeeds on the
 * "Out" port with the content, or fails when nothing is found, the reader is absent, the call is
 * cancelled or an exception occurs.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("BarcodeRead", FlowNodeGroup.Control, "条码读取",
    Icon = "ScanSearch",
    IconAsset = "NodeAction.png")]
public class BarcodeReadNode : FlowNodeBase
{
    /// <summary>
    /// May be null when no reader is injected; ExecuteAsync then fails with an
    /// InvalidOperationException message instead of decoding.
    /// </summary>
    private readonly IBarcodeReader? _barcodeReader;

    [Param(Label = "输入图像", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    [Param(Label = "条码类型", Kind = ParamKind.Choice, Group = "模式", Order = 1)]
    [ParamOption("All", "全部")]
    [ParamOption("QR", "QR")]
    [ParamOption("DataMatrix", "DataMatrix")]
    [ParamOption("Code128", "Code128")]
    [ParamOption("Code39", "Code39")]
    [ParamOption("EAN", "EAN")]
    public string BarcodeType { get; set; } = "All";

    /// <summary>
    /// Zero or below disables the time limit; a positive value becomes the delay of a
    /// CancellationTokenSource, e.g. the default 3000 cancels the decode after three seconds.
    /// </summary>
    [Param(Label = "超时", Group = "参数", Order = 2)]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public int TimeoutMs { get; set; } = 3000;

    [Param(Label = "结果变量", Kind = ParamKind.ResourceRef, Resource = "Variable", Group = "输出", Order = 3)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public BarcodeReadNode(ILogService? logger = null, IBarcodeReader? barcodeReader = null) : base(logger)
    {
        Name = "条码读取";
        _barcodeReader = barcodeReader;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug($"条码读取: 类型={BarcodeType}");

        // An unset image reference fails before the context is read.
        if (InputImage.IsEmpty)
        {
            return Failure("未指定输入图像变量");
        }

        var image = context.GetVariable<CapturedImage>(InputImage.Path);
        // A null image fails the node without ever calling the reader.
        if (image is null)
        {
            return Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。");
        }

        try
        {
            // Throwing inside the try sends a missing reader to the generic catch, so this message
            // becomes the failure text.
            var reader = _barcodeReader
                ?? throw new InvalidOperationException("条码识别不可用，检测未执行。");

            // With TimeoutMs at zero or below, this source has no delay and is not linked, so only
            // ct can cancel the decode.
            using var timeoutCts = TimeoutMs > 0
                ? new CancellationTokenSource(TimeoutMs)
                : new CancellationTokenSource();
            using var linkedCts = TimeoutMs > 0
                ? CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(ct);

            var options = new BarcodeReadOptions
            {
                BarcodeTypes = ResolveBarcodeTypes(BarcodeType)
            };

            var result = await reader.DecodeAsync(image, options, linkedCts.Token);
            // Only the first barcode in the reader's order is used as the node's answer; the full
            // result is still stored under the _Result variable.
            var best = result.Barcodes.FirstOrDefault();

            if (!ResultVariable.IsEmpty)
            {
                // All five variables share this resolved name as prefix, e.g. a key of Code yields
                // Code, Code_Result, Code_Count, Code_Type and Code_Found; when nothing is found,
                // content and type are empty strings and Found is false.
                var key = ResultVariable.ResolveVariableName(context);
                context.SetVariable(key, best?.Content ?? string.Empty);
                context.SetVariable($"{key}_Result", result);
                context.SetVariable($"{key}_Count", result.Count);
                context.SetVariable($"{key}_Type", best?.BarcodeType ?? string.Empty);
                context.SetVariable($"{key}_Found", best is not null);
            }

            Logger?.Debug(best is null
                ? "条码读取结果: 未找到"
                : $"条码读取结果: {best.Content}");

            return best is null
                ? Failure("条码未找到")
                : Success(best.Content, "Out");
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and cancellation through ct land here and are reported with the
            // same timeout message.
            Logger?.Warn("条码读取超时");
            return Failure("条码读取超时");
        }
        catch (Exception ex)
        {
            Logger?.Error($"条码读取失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Maps the All choice, in any letter case, to an empty list, and any other value to a
    /// one-element list holding it unchanged, e.g. QR gives [QR].
    /// </summary>
    private static IReadOnlyList<string> ResolveBarcodeTypes(string barcodeType)
    {
        return string.Equals(barcodeType, "All", StringComparison.OrdinalIgnoreCase)
            ? Array.Empty<string>()
            : new[] { barcodeType };
    }
}
