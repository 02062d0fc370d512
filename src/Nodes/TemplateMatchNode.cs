/*
 * Finds the best occurrence of a vision template in a captured image through the injected template
 * library and routes to Found or NotFound. Matching requests at most one result with default
 * create options, and the node rechecks the best score against MinScore itself before choosing the
 * port. SetMatchVariables publishes either the best match or the whole result, with the match
 * fields, under the result variable's key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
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
[FlowNode("TemplateMatch", FlowNodeGroup.Solution, "模板匹配", Icon = "Search", IconAsset = "NodeJudge.png")]
public class TemplateMatchNode : FlowNodeBase
{
    private readonly ITemplateLibrary? _templateLibrary;
    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;
    [Param(Label = "模板", Kind = ParamKind.Resource, Resource = "VisionTemplate", Group = "输入", Order = 1, Required = true)]
    public ResourceValue Template { get; set; } = ResourceValue.Empty;

    [Param(Label = "最小分数", Group = "阈值", Order = 2)]
    [ParamRange(0, 1, Step = 0.01)]
    public double MinScore { get; set; } = 0.7;

    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 3, Description = "写入匹配结果对象")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public TemplateMatchNode(ILogService? logger = null, ITemplateLibrary? templateLibrary = null) : base(logger)
    {
        Name = "模板匹配";
        _templateLibrary = templateLibrary;
    }

    /// <summary>
    /// Found and NotFound are the only outputs, and ExecuteAsync returns to one of them by name.
    /// </summary>
    protected override void InitializePorts() { _inputPorts.Add(new FlowPort("In", typeof(object), true)); _outputPorts.Add(new FlowPort("Found", typeof(object))); _outputPorts.Add(new FlowPort("NotFound", typeof(object))); }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug($"模板匹配: 最小分数: {MinScore}");

        if (InputImage.IsEmpty) return Failure("未指定输入图像变量");
        var searchImage = context.GetVariable<CapturedImage>(InputImage.Path);
        if (searchImage == null)
        {
            return Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。");
        }

        try
        {
            var library = _templateLibrary ?? throw new InvalidOperationException("模板库不可用，检测未执行。");
            var resolved = Template.Resolve(context);
            // Anything other than a non-empty VisionTemplate resource throws, and the catch below
            // turns that into a Failure.
            if (resolved is not ResourceValue templateValue || templateValue.ResourceId != "VisionTemplate" || templateValue.IsEmpty) throw new InvalidOperationException("未选择有效的视觉模板资源。");
            var result = await library.MatchAsync(templateValue.Path, searchImage, new TemplateCreateOptions(), new TemplateMatchOptions { MinScore = MinScore, MaxCount = 1 }, ct);
            // FirstOrDefault yields null when the library returns no matches.
            var best = result.Matches.OrderByDescending(m => m.Score).FirstOrDefault();

            if (!ResultVariable.IsEmpty)
            {
                SetMatchVariables(context, ResultVariable.ResolveVariableName(context), result, best);
            }

            // A match scoring below MinScore still counts as not found, e.g. 0.65 against 0.7 goes
            // to NotFound while the match itself is still the payload.
            bool found = best != null && best.Score >= MinScore;
            Logger?.Debug(found ? $"模板匹配结果: ({best!.X}, {best.Y}), 分数: {best.Score}" : "模板匹配结果: 未找到");
            // With no match, the whole result object is returned instead, so downstream nodes
            // receive one of two types.
            return Success(best ?? (object)result, found ? "Found" : "NotFound");
        }
        catch (Exception ex)
        {
            Logger?.Error($"模板匹配失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// The bare key holds the best match or, without one, the whole result. _Found only checks that
    /// a match exists, so it can be true while the port is NotFound.
    /// </summary>
    private static void SetMatchVariables(IFlowContext context, string key, MultiMatchResult result, MatchResult? best)
    {
        context.SetVariable(key, best ?? (object)result);
        context.SetVariable(key + "_Count", result.Count);
        context.SetVariable(key + "_Found", best != null);
        // Without a best match, the coordinate and score keys are not written, keeping any values
        // left from earlier runs.
        if (best == null) return;
        context.SetVariable(key + "_X", best.X);
        context.SetVariable(key + "_Y", best.Y);
        context.SetVariable(key + "_Angle", best.Angle);
        context.SetVariable(key + "_Scale", best.Scale);
        context.SetVariable(key + "_Score", best.Score);
    }
}
