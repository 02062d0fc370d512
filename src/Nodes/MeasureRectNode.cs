/*
 * Measures a rectangle in a captured image by scanning a box derived from a user-defined rotated
 * ROI for four edges, fitting a line to each edge and intersecting adjacent lines to get four
 * corners. ExecuteAsync validates the input image, builds the display region, and returns a
 * failure when either optional geometry service is absent. FindEdgeLineAsync is reached only after
 * that check, which is why it can dereference both services with the null-forgiving operator. The
 * missing-service, missing-edge, parallel-edge and success paths each write a result record
 * through MeasurementVariableWriter with the display region attached. On success the corners are
 * reduced to a center, a width, a height and an angle taken from the top edge.
 */
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// 基于图像边缘检测测量矩形特征（ROI 内分别扫描左右上下四个边缘并求交点），输出 <see cref="VisionRotatedRect"/>。
/// </summary>
[Transient, FlowNode("MeasureRect", FlowNodeGroup.Measure, "测量矩形", Icon = "Measure", IconAsset = "NodeAction.png")]
public sealed class MeasureRectNode : FlowNodeBase
{
    /// <summary>
    /// Both services default to null through the constructor; ExecuteAsync checks them before any
    /// edge search runs.
    /// </summary>
    private readonly IImageGeometryDetector? _imageGeometryDetector;
    private readonly IGeometryMeasurement? _geometryMeasurement;

    /// <summary>输入图像变量。</summary>
    [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Required = true, Order = 0, Group = "输入")]
    public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

    /// <summary>矩形中心 X。</summary>
    [Param(Label = "中心 X", Order = 1, Group = "ROI")]
    public double CenterX { get; set; }

    /// <summary>矩形中心 Y。</summary>
    [Param(Label = "中心 Y", Order = 2, Group = "ROI")]
    public double CenterY { get; set; }

    /// <summary>矩形宽度（像素）。</summary>
    [Param(Label = "宽度", Order = 3, Group = "ROI")]
    public double Width { get; set; } = 100d;

    /// <summary>矩形高度（像素）。</summary>
    [Param(Label = "高度", Order = 4, Group = "ROI")]
    public double Height { get; set; } = 100d;

    /// <summary>矩形角度（度）。</summary>
    [Param(Label = "角度", Order = 5, Group = "ROI")]
    public double AngleInDegrees { get; set; }

    /// <summary>边缘检测阈值（梯度幅值）。</summary>
    [Param(Label = "边缘阈值", Order = 6, Group = "阈值")]
    [ParamRange(0, 255, Step = 1)]
    public int EdgeThreshold { get; set; } = 30;

    /// <summary>结果变量名。</summary>
    [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = nameof(ParamResource.Variable),
        Order = 7, Group = "输出", Required = true)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    /// <summary>创建 <see cref="MeasureRectNode"/> 实例。</summary>
    public MeasureRectNode(
        ILogService? logger = null,
        IImageGeometryDetector? imageGeometryDetector = null,
        IGeometryMeasurement? geometryMeasurement = null) : base(logger)
    {
        Name = "测量矩形";
        _imageGeometryDetector = imageGeometryDetector;
        _geometryMeasurement = geometryMeasurement;
    }

    /// <summary>
    /// 异步执行矩形测量。
    /// </summary>
    /// <param name="context">执行上下文。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>节点执行结果。</returns>
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // An invalid image returns a failure before any result record is written, so
        // ResultVariable is not touched on this path.
        var imageError = VisionGeometryNodeHelpers.ValidateCapturedImage(context, InputImage);
        if (imageError is not null)
        {
            Logger?.Warn(imageError);
            return Failure(imageError);
        }

        var image = context.GetVariable<CapturedImage>(InputImage.Path);

        // The display region is built before the service check, so every later failure record can
        // still carry the configured ROI.
        var displayRegion = VisionGeometryNodeHelpers.CreateRotatedRectRegion(
            new VisionPoint(CenterX, CenterY), Width, Height, AngleInDegrees);

        if (_imageGeometryDetector is null || _geometryMeasurement is null)
        {
            MeasurementVariableWriter.Write(context, ResultVariable, "Rectangle", false,
                "测量矩形不可用，检测未执行。", displayRegion);
            Logger?.Warn("测量矩形不可用，检测未执行。");
            return Failure("测量矩形不可用，检测未执行。");
        }

        try
        {
            // 在 ROI 内按四个方向沿最大梯度扫描边缘，拟合四条直线，再求交点得四个角点
            var scanRegion = VisionGeometryNodeHelpers.CreateAxisAlignedRegion(displayRegion);

            // The four searches run one after another on the same token; any exception they raise,
            // including one for cancellation, lands in the catch block below.
            VisionLine? left = await FindEdgeLineAsync(image, scanRegion, VisionEdgeSearchDirection.LeftToRight, ct);
            VisionLine? right = await FindEdgeLineAsync(image, scanRegion, VisionEdgeSearchDirection.RightToLeft, ct);
            VisionLine? top = await FindEdgeLineAsync(image, scanRegion, VisionEdgeSearchDirection.TopToBottom, ct);
            VisionLine? bottom = await FindEdgeLineAsync(image, scanRegion, VisionEdgeSearchDirection.BottomToTop, ct);

            // Every missing side is collected before failing, so one message names them all; if
            // left and bottom are missing it reads "缺少: 左、下".
            var missing = new List<string>(4);
            if (!left.HasValue) missing.Add("左");
            if (!right.HasValue) missing.Add("右");
            if (!top.HasValue) missing.Add("上");
            if (!bottom.HasValue) missing.Add("下");

            if (missing.Count > 0)
            {
                var message = "在 ROI 内未能找到完整的矩形边缘（缺少: " + string.Join("、", missing) + "）。";
                MeasurementVariableWriter.Write(context, ResultVariable, "Rectangle", false, message, displayRegion);
                Logger?.Warn("测量矩形未找到: " + message);
                return Failure(message);
            }

            // 四条边两两相交得到四个角点；相邻边近似平行时交点不存在，任一角点无法求出则整体失败
            if (!VisionGeometryNodeHelpers.TryIntersect(top!.Value, left!.Value, out var topLeft) ||
                !VisionGeometryNodeHelpers.TryIntersect(top.Value, right!.Value, out var topRight) ||
                !VisionGeometryNodeHelpers.TryIntersect(bottom!.Value, right.Value, out var bottomRight) ||
                !VisionGeometryNodeHelpers.TryIntersect(bottom.Value, left.Value, out var bottomLeft))
            {
                MeasurementVariableWriter.Write(context, ResultVariable, "Rectangle", false,
                    "矩形边缘拟合结果无法两两相交（邻边近似平行），测量失败。", displayRegion);
                Logger?.Warn("测量矩形失败: 矩形边缘拟合结果无法两两相交（邻边近似平行），测量失败。");
                return Failure("矩形边缘拟合结果无法两两相交（邻边近似平行），测量失败。");
            }

            // The center is the mean of the corners. Width averages the top and bottom edge
            // lengths, and height averages the left and right ones. Corners (0,0), (10,0), (10,4)
            // and (0,4) give center (5,2), width 10 and height 4.
            var measuredCenter = new VisionPoint(
                (topLeft.X + topRight.X + bottomRight.X + bottomLeft.X) / 4d,
                (topLeft.Y + topRight.Y + bottomRight.Y + bottomLeft.Y) / 4d);
            var measuredWidth = (VisionGeometryNodeHelpers.Distance(topLeft, topRight) + VisionGeometryNodeHelpers.Distance(bottomLeft, bottomRight)) / 2d;
            var measuredHeight = (VisionGeometryNodeHelpers.Distance(topLeft, bottomLeft) + VisionGeometryNodeHelpers.Distance(topRight, bottomRight)) / 2d;
            // Only the fitted top line sets the angle, folded into (-90, 90] by
            // NormalizeRectAngle.
            var measuredAngle = NormalizeRectAngle(top!.Value.AngleInDegrees);
            var measured = new VisionRotatedRect(measuredCenter, measuredWidth, measuredHeight, measuredAngle);

            // Success is the only path that passes rotatedRect, and its message is empty.
            MeasurementVariableWriter.Write(context, ResultVariable, "Rectangle", true, string.Empty, displayRegion, rotatedRect: measured);
            Logger?.Debug($"测量矩形完成: center=({measuredCenter.X:F2},{measuredCenter.Y:F2}), {measuredWidth:F2}×{measuredHeight:F2}, angle={measuredAngle:F2}°");
            return Success(measured, "Out");
        }
        catch (Exception ex)
        {
            // Exceptions are logged and returned as failures without writing a result record.
            Logger?.Error("测量矩形失败: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    // 在扫描区域内按指定扫描方向求最大梯度边缘点集并拟合直线
    private async Task<VisionLine?> FindEdgeLineAsync(
        CapturedImage image, VisionRegion scanRegion, VisionEdgeSearchDirection direction, CancellationToken ct)
    {
        // The threshold is clamped even though ParamRange allows only 0–255, so a value set
        // outside that range, such as 300, reaches the detector as 255.
        var options = new FindEdgeOptions
        {
            SearchRegion = scanRegion,
            Direction = direction,
            Polarity = VisionEdgePolarity.MaxGradient,
            Threshold = Math.Clamp(EdgeThreshold, 0, 255)
        };

        var edge = await _imageGeometryDetector!.FindEdgeAsync(image, options, ct);
        // A search that finds no edge yields null, which ExecuteAsync reports as a missing side.
        // Otherwise a line is fitted to the detected edge points.
        return edge.Found ? VisionGeometryNodeHelpers.ToVisionLine(_geometryMeasurement!.FitLine(edge.EdgePoints)) : null;
    }

    // 将角度折叠进 (-90, 90] 表示直线方向角
    private static double NormalizeRectAngle(double angleInDegrees)
    {
        // C# % keeps the dividend's sign, so this yields (-180, 180), and the checks below fold it
        // into (-90, 90]. For example, 135 becomes -45, -90 becomes 90, and 270 becomes 90, which
        // is left unchanged.
        var angle = angleInDegrees % 180d;
        if (angle > 90d)
        {
            angle -= 180d;
        }
        if (angle <= -90d)
        {
            angle += 180d;
        }

        return angle;
    }
}
