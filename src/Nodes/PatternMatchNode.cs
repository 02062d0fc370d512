/*
 * Runs shape-based template matching of a captured image against a chosen vision template through
 * the injected template library, then routes to Found or NotFound by how many matches come back.
 * Input checks run first and return failures directly. After that, everything sits in one try
 * block, so a missing library, an invalid template or a matching error each becomes a Failure
 * carrying the exception message. When a result variable is set, the sorted match list and the
 * best match's fields are published as context variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
[FlowNode("PatternMatch", FlowNodeGroup.Solution, "形状匹配", Icon = "Search", IconAsset = "NodeJudge.png")]
public class PatternMatchNode : FlowNodeBase
{
    /// <summary>
    /// Stays null when no library is injected, and ExecuteAsync then fails through the
    /// InvalidOperationException it throws.
    /// </summary>
    private readonly ITemplateLibrary? _templateLibrary;
    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;
    [Param(Label = "模型", Kind = ParamKind.Resource, Resource = "VisionTemplate", Group = "输入", Order = 1, Required = true)]
    public ResourceValue Model { get; set; } = ResourceValue.Empty;

    [Param(Label = "最小分数", Group = "阈值", Order = 2)]
    [ParamRange(0, 1, Step = 0.01)]
    public double MinScore { get; set; } = 0.5;

    [Param(Label = "最大数量", Group = "参数", Order = 3)]
    [ParamRange(1, 1000, Step = 1)]
    public int MaxCount { get; set; } = 1;

    /// <summary>
    /// Zero disables rotation in the create options, and any positive value allows it; the raw
    /// value is also passed as a parameter.
    /// </summary>
    [Param(Label = "角度范围", Group = "参数", Order = 4)]
    [ParamRange(0, 360, Step = 1, Unit = "deg")]
    public double AngleRange { get; set; } = 360;

    [Param(Label = "缩放范围", Group = "参数", Order = 5)]
    [ParamRange(0, 10, Step = 0.01)]
    public double ScaleRange { get; set; } = 0.1;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 6, Description = "写入匹配结果列表")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public PatternMatchNode(ILogService? logger = null, ITemplateLibrary? templateLibrary = null) : base(logger)
    {
        Name = "形状匹配";
        _templateLibrary = templateLibrary;
    }

    /// <summary>
    /// The two output ports let ExecuteAsync pick Found or NotFound by name.
    /// </summary>
    protected override void InitializePorts() { _inputPorts.Add(new FlowPort("In", typeof(object), true)); _outputPorts.Add(new FlowPort("Found", typeof(object))); _outputPorts.Add(new FlowPort("NotFound", typeof(object))); }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug($"形状匹配: 最小分数: {MinScore}, 最大数量: {MaxCount}");
        if (InputImage.IsEmpty) return Failure("未指定输入图像变量");
        var searchImage = context.GetVariable<CapturedImage>(InputImage.Path);
        if (searchImage == null) return Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。");
        try
        {
            var library = _templateLibrary ?? throw new InvalidOperationException("模板库不可用，检测未执行。");
            var resolved = Model.Resolve(context);
            // The resolved value must be a non-empty ResourceValue whose ResourceId is
            // VisionTemplate, and anything else throws.
            if (resolved is not ResourceValue templateValue || templateValue.ResourceId != "VisionTemplate" || templateValue.IsEmpty) throw new InvalidOperationException("未选择有效的视觉模板资源。");
            // Create and match options each get their own dictionary with the same Mode,
            // AngleRange and ScaleRange entries. AllowScale follows ScaleRange > 0 the same way
            // AllowRotation follows AngleRange.
            var createOptions = new TemplateCreateOptions { AllowRotation = AngleRange > 0, AllowScale = ScaleRange > 0, Parameters = new Dictionary<string, object?> { ["Mode"] = "Pattern", ["AngleRange"] = AngleRange, ["ScaleRange"] = ScaleRange } };
            var matchOptions = new TemplateMatchOptions { MinScore = MinScore, MaxCount = MaxCount, Parameters = new Dictionary<string, object?> { ["Mode"] = "Pattern", ["AngleRange"] = AngleRange, ["ScaleRange"] = ScaleRange } };
            var result = await library.MatchAsync(templateValue.Path, searchImage, createOptions, matchOptions, ct);
            // Scores are not filtered here, because MinScore and MaxCount are handed to the
            // library. Sorting in descending order makes index 0 the best match, e.g. scores 0.62
            // and 0.91 come out with 0.91 first.
            var matches = result.Matches.OrderByDescending(match => match.Score).ToList();
            if (!ResultVariable.IsEmpty)
            {
                var key = ResultVariable.ResolveVariableName(context);
                context.SetVariable(key, matches);
                context.SetVariable(key + "_Count", matches.Count);
                // The per-field keys come from the top-scored match and are written only when
                // there is at least one match. With no match, earlier values under those keys are
                // left untouched while _Count becomes 0.
                if (matches.Count > 0) { context.SetVariable(key + "_X", matches[0].X); context.SetVariable(key + "_Y", matches[0].Y); context.SetVariable(key + "_Angle", matches[0].Angle); context.SetVariable(key + "_Scale", matches[0].Scale); context.SetVariable(key + "_Score", matches[0].Score); }
            }
            Logger?.Debug($"形状匹配结果: 找到 {matches.Count} 个");
            var outputPort = matches.Count > 0 ? "Found" : "NotFound";
            return Success(matches, outputPort);
        }
        catch (Exception ex)
        {
            Logger?.Error($"形状匹配失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }
}
