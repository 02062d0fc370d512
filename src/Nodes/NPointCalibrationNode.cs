/*
 * Builds a pixel-to-world calibration from at least four point pairs. The pairs come from a list
 * variable when that variable is set and non-empty; otherwise they are parsed from the two text
 * parameters after ${name} substitution. "NinePoint" (matched case-insensitively) selects
 * Calibrate9Point, and any other model value selects Calibrate4Point. A computed result is written
 * under the resolved result name, together with derived fields, whether or not the solver
 * succeeded. An exception instead writes only the _Success and _Error fields.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Algorithms.Calibration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// 根据像素点和理论点坐标建立四点或九点标定。
/// </summary>
[Transient, FlowNode("NPointCalibration", FlowNodeGroup.Calibration, "N点标定", Icon = "Target", IconAsset = "NodeAction.png")]
public sealed class NPointCalibrationNode : FlowNodeBase
{
    /// <summary>点对变量名。</summary>
    [Param(Label = "点对变量", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Order = 0, Group = "输入", Description = "可选，类型为 CalibrationPointPair 列表")]
    public ResourceValue PointPairsVariable { get; set; } = ResourceValue.Empty;

    /// <summary>输入像素点，格式为 `x,y;x,y`。</summary>
    [Param(Label = "像素点", Order = 1, Group = "输入", Description = "格式：x,y;x,y，多点用分号或换行分隔")]
    public string PixelPoints { get; set; } = string.Empty;

    /// <summary>输入理论点，格式为 `x,y;x,y`。</summary>
    [Param(Label = "机械点", Order = 2, Group = "输入", Description = "格式：x,y;x,y，与像素点一一对应，单位 mm")]
    public string WorldPoints { get; set; } = string.Empty;

    /// <summary>标定模型。</summary>
    [Param(Label = "标定模型", Kind = ParamKind.Enum, Order = 3, Group = "模式")]
    [ParamOption("Affine", "仿射")]
    [ParamOption("NinePoint", "九点")]
    public string Model { get; set; } = "Affine";

    /// <summary>标定结果变量名。</summary>
    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Required = true, Order = 4, Group = "输出")]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    /// <summary>创建 <see cref="NPointCalibrationNode"/> 实例。</summary>
    public NPointCalibrationNode(ILogService? logger = null) : base(logger)
    {
        Name = "N点标定";
    }

    /// <summary>初始化端口。</summary>
    protected override void InitializePorts()
    {
        // The node declares one required input and separate Success and Failure outputs. A
        // successful run names the Success port in its result.
        _inputPorts.Add(new FlowPort("In", typeof(object), isRequired: true));

        _outputPorts.Add(new FlowPort("Success", typeof(object)));
        _outputPorts.Add(new FlowPort("Failure", typeof(object)));
    }

    /// <summary>
    /// N 点标定执行。
    /// </summary>
    /// <param name="context">执行上下文。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>节点执行结果。</returns>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked only here, before any parsing; the cancellation exception is
            // caught below like any other error.
            ct.ThrowIfCancellationRequested();

            var pairs = ResolvePointPairs(context);
            // Too few pairs is raised as an exception, so the catch block also records _Success as
            // false for this case.
            if (pairs.Count < 4)
            {
                throw new InvalidOperationException("N点标定至少需要 4 组点对。");
            }

            var pixelPoints = pairs.Select(pair => (pair.PixelPoint.X, pair.PixelPoint.Y)).ToList();
            var worldPoints = pairs.Select(pair => (pair.WorldPoint.X, pair.WorldPoint.Y)).ToList();
            // Calibrate4Point is the fallback for every Model value other than "NinePoint",
            // including unknown ones.
            var result = string.Equals(Model, "NinePoint", StringComparison.OrdinalIgnoreCase)
                ? NPointCalibration.Calibrate9Point(pixelPoints, worldPoints)
                : NPointCalibration.Calibrate4Point(pixelPoints, worldPoints);

            // The variables are written even when result.Success is false, so the solver's output
            // stays visible downstream.
            if (!ResultVariable.IsEmpty)
            {
                WriteCalibrationVariables(context, context.ResolveVariableName(ResultVariable), result, pairs);
            }

            Logger?.Debug(result.Success
                ? $"N点标定完成: pointCount={pairs.Count}, error={result.Error:F4}"
                : $"N点标定失败: pointCount={pairs.Count}");

            // A solver failure returns a fixed message and the logged point count, not an
            // exception text.
            return Task.FromResult(result.Success
                ? Success(result, "Success")
                : Failure("N点标定求解失败。"));
        }
        catch (Exception ex)
        {
            Logger?.Error("N点标定失败: " + ex.Message);
            // The error path writes only the flag and the message, not the matrix or scale fields.
            if (!ResultVariable.IsEmpty)
            {
                context.SetVariable(ResultVariable, "_Success", false);
                context.SetVariable(ResultVariable, "_Error", ex.Message);
            }
            return Task.FromResult(Failure(ex.Message));
        }
    }

    private IReadOnlyList<CalibrationPointPair> ResolvePointPairs(IFlowContext context)
    {
        if (!PointPairsVariable.IsEmpty)
        {
            // A value that is already an IReadOnlyList is used as is, and any other enumerable of
            // pairs is copied to a list. Null or another type yields an empty list, which falls
            // back to the text parameters below.
            var value = context.GetVariable<object?>(PointPairsVariable.Path);
            var pairs = value as IReadOnlyList<CalibrationPointPair>
                ?? (value as IEnumerable<CalibrationPointPair>)?.ToList()
                ?? [];
            if (pairs.Count > 0)
            {
                return pairs;
            }
        }

        var pixels = ParsePoints(ResolveVariables(PixelPoints, context), nameof(PixelPoints));
        var worlds = ParsePoints(ResolveVariables(WorldPoints, context), nameof(WorldPoints));
        // Pairs are matched by position, so the lists must have equal length. Two empty lists pass
        // this check and are caught by the minimum-count check in ExecuteAsync.
        if (pixels.Count != worlds.Count)
        {
            throw new InvalidOperationException("像素点和机械点数量不一致。");
        }

        return pixels.Select((point, index) => new CalibrationPointPair
        {
            PixelPoint = point,
            WorldPoint = worlds[index]
        }).ToList();
    }

    private static IReadOnlyList<VisionPoint> ParsePoints(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Points may be separated by ';', CR, LF or '|'. Empty entries are dropped, so
        // "1,2;;3,4\r\n" yields two points.
        var parts = text.Split([';', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<VisionPoint> points = [];
        foreach (var part in parts)
        {
            // Empty fields are dropped here as well, so "1,,2" is read as (1,2), while "1,2,3"
            // fails the length check.
            var coord = part.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Coordinates are parsed with the invariant culture, so '.' is the decimal separator on
            // every machine, whatever its culture setting.
            if (coord.Length != 2
                || !double.TryParse(coord[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(coord[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                // The message names the parameter and the exact entry that failed, for example
                // "PixelPoints 点位格式错误：1,a".
                throw new FormatException(name + " 点位格式错误：" + part);
            }

            points.Add(new VisionPoint(x, y));
        }

        return points;
    }

    private static void WriteCalibrationVariables(
        IFlowContext context,
        string key,
        NPointCalibrationResult result,
        IReadOnlyList<CalibrationPointPair> pointPairs)
    {
        // The whole result is stored under the key itself, with each field under a suffixed name.
        // Rotation is stored in radians and converted to degrees, so π/2 becomes 90.
        context.SetVariable(key, result);
        context.SetVariable(key + "_Success", result.Success);
        context.SetVariable(key + "_Matrix", result.TransformMatrix);
        context.SetVariable(key + "_Error", result.Error);
        context.SetVariable(key + "_ScaleX", result.ScaleX);
        context.SetVariable(key + "_ScaleY", result.ScaleY);
        context.SetVariable(key + "_RotationRad", result.Rotation);
        context.SetVariable(key + "_RotationDeg", result.Rotation * 180d / Math.PI);
        context.SetVariable(key + "_PointPairs", pointPairs);
        context.SetVariable(key + "_PointCount", pointPairs.Count);
    }

    /// <summary>
    /// 将文本中的 <c>${name}</c> 占位符替换为上下文变量值。
    /// </summary>
    private static string ResolveVariables(string text, IFlowContext context)
    {
        // Null or empty text is returned unchanged, and ParsePoints treats it as no points.
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var kv in context.Variables)
        {
            // Every context variable is substituted in enumeration order, and a null value becomes
            // an empty string; with px = 10, "${px},5" becomes "10,5".
            text = text.Replace("${" + kv.Key + "}", kv.Value?.ToString() ?? string.Empty);
        }

        return text;
    }
}
