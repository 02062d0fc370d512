/*
 * Writes an image held in a flow variable to disk through the injected image codec. The save path
 * is first expanded with ${Name} placeholders from the context, then checked, and its directory is
 * created if needed. The codec is then called with the format chosen in Format, and on success the
 * output is the expanded path.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

[Transient]
[FlowNode("SaveImage", FlowNodeGroup.Output, "Save Image", Icon = "Save", IconAsset = "ImgSetVar.png")]
public class SaveImageNode : FlowNodeBase
{
    private readonly IImageCodec? _imageCodec;
    [Param(Label = "Image Variable", Kind = ParamKind.Resource, Resource = "Variable", Group = "Input", Order = 0, Required = true)]
    public ResourceValue ImageVariable { get; set; } = ResourceValue.Empty;
    [Param(Label = "Save Path", Group = "Input", Order = 1, Required = true)]
    public string SavePath { get; set; } = string.Empty;
    [Param(Label = "Format", Kind = ParamKind.Enum, Group = "Mode", Order = 2)]
    [ParamOption("BMP", "BMP")]
    [ParamOption("JPG", "JPG")]
    [ParamOption("PNG", "PNG")]
    public string Format { get; set; } = "PNG";

    public SaveImageNode(ILogService? logger = null, IImageCodec? imageCodec = null) : base(logger)
    {
        Name = "Save Image";
        _imageCodec = imageCodec;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var path = ResolveVariables(SavePath, context);
        Logger?.Debug($"Save image: {path}");

        // This check runs after expansion, so a path that expands to an empty string also fails.
        if (string.IsNullOrEmpty(path)) return Failure("保存路径为空，未保存图像。");
        if (ImageVariable.IsEmpty) return Failure("未指定输入图像，保存未执行。");
        var image = context.GetVariable<CapturedImage>(ImageVariable.Path);
        if (image == null)
        {
            return Failure($"输入图像 {ImageVariable.ResolveNameOrDisplay(context)} 为空或不是图像，保存未执行。");
        }

        try
        {
            var dir = Path.GetDirectoryName(path);
            // The directory is created before the codec is checked, so it can exist even when
            // saving then fails.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var codec = _imageCodec ?? throw new InvalidOperationException("图像编解码不可用，无法保存图像。");
            await codec.SaveAsync(image, path, ResolveFormat(Format), ct);
            Logger?.Debug($"Image saved: {path}");
            return Success(path, "Out");
        }
        catch (Exception ex)
        {
            Logger?.Error($"Save image failed: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    private static VisionImageFileFormat ResolveFormat(string format)
    {
        // Matching ignores case, and JPEG, TIF and TIFF are accepted besides the three listed
        // options. Any other text maps to Unknown, which is passed to the codec as is.
        return format.ToUpperInvariant() switch
        {
            "BMP" => VisionImageFileFormat.Bmp,
            "JPG" or "JPEG" => VisionImageFileFormat.Jpg,
            "PNG" => VisionImageFileFormat.Png,
            "TIF" or "TIFF" => VisionImageFileFormat.Tiff,
            _ => VisionImageFileFormat.Unknown
        };
    }

    private static string ResolveVariables(string text, IFlowContext context)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Each variable is substituted by its ToString text, with null becoming empty, e.g.
        // out/${Lot}.png with Lot = A12 becomes out/A12.png. Placeholders with no matching
        // variable stay in the text.
        foreach (var kvp in context.Variables)
            text = text.Replace("${" + kvp.Key + "}", kvp.Value?.ToString() ?? string.Empty);
        return text;
    }
}
