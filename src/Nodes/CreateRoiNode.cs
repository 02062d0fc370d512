/*
 * Builds a vision region of the shape chosen by RoiType from the node's parameters, then publishes
 * it to the flow. ExecuteAsync checks for cancellation and lets CreateRegion pick the geometry
 * helper for the shape. It then asks the helper for a matching overlay graphic. When a result
 * variable is set, it hands the region and the overlay to WriteRegionVariables, which stores them
 * and values derived from them under one key with suffixes. The region itself is the node's output
 * on the Out port. Any exception, including a cancellation, is logged and turned into a Failure
 * result instead of propagating.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>
    /// 创建 ROI 节点。
    /// </summary>
    [Transient]
    [FlowNode("CreateROI", FlowNodeGroup.Other, "创建ROI", Icon = "Frame", IconAsset = "NodeAction.png")]
    public sealed class CreateRoiNode : FlowNodeBase
    {
        /// <summary>
        /// CreateRegion matches this by exact string. Any value other than Circle, RotatedRectangle
        /// or Polygon, including Rectangle itself and misspellings, yields a plain rectangle built
        /// without the angle.
        /// </summary>
        [Param(Label = "ROI 类型", Kind = ParamKind.Option, Group = "模式", Order = 0)]
        [ParamOption("Rectangle", "矩形")]
        [ParamOption("RotatedRectangle", "旋转矩形")]
        [ParamOption("Circle", "圆形")]
        [ParamOption("Polygon", "多边形")]
        public string RoiType { get; set; } = "Rectangle";

        /// <summary>
        /// Rectangle, RotatedRectangle and Circle share the center. Polygon ignores it and takes
        /// its points from PointsVariable or PointsText instead.
        /// </summary>
        [Param(Label = "中心 X", Group = "ROI", Order = 1)]
        [ParamRange(-100000, 100000, Step = 1, Unit = "px")]
        public double CenterX { get; set; } = 200;

        [Param(Label = "中心 Y", Group = "ROI", Order = 2)]
        [ParamRange(-100000, 100000, Step = 1, Unit = "px")]
        public double CenterY { get; set; } = 200;

        /// <summary>
        /// Both rectangle shapes use Width and Height, while Circle uses only Radius.
        /// </summary>
        [Param(Label = "宽度", Group = "ROI", Order = 3)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Width { get; set; } = 60;

        [Param(Label = "高度", Group = "ROI", Order = 4)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Height { get; set; } = 60;

        /// <summary>
        /// Only the RotatedRectangle shape reads the angle.
        /// </summary>
        [Param(Label = "角度", Group = "ROI", Order = 5)]
        [ParamRange(-360, 360, Step = 0.1, Unit = "deg")]
        public double AngleInDegrees { get; set; }

        [Param(Label = "半径", Group = "ROI", Order = 6)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Radius { get; set; } = 30;

        [Param(Label = "多边形点", Group = "ROI", Order = 7, Description = "格式：x,y;x,y，也支持 ${变量名} 替换")]
        public string PointsText { get; set; } = string.Empty;

        [Param(Label = "点集变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 8, Description = "可选，类型为 VisionPoint 列表或 VisionRegion")]
        public ResourceValue PointsVariable { get; set; } = ResourceValue.Empty;

        [Param(Label = "结果变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 9, Required = true)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public CreateRoiNode(ILogService? logger = null) : base(logger)
        {
            Name = "创建ROI";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var region = CreateRegion(context);
                var overlay = VisionGeometryNodeHelpers.CreateOverlay(region);
                // With no result variable nothing is written to the context, but the region is
                // still returned on Out.
                if (!ResultVariable.IsEmpty)
                {
                    WriteRegionVariables(context, ResultVariable.ResolveVariableName(context, string.Empty), region, overlay);
                }

                Logger?.Debug($"创建ROI完成: type={region.Shape}, bounds=({region.Bounds.X:F2},{region.Bounds.Y:F2},{region.Bounds.Width:F2},{region.Bounds.Height:F2})");
                return Task.FromResult(Success(region, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error("创建ROI失败: " + ex.Message);
                if (!ResultVariable.IsEmpty)
                {
                    // The exception message is stored against the result variable with the _Error
                    // suffix. Region variables written by an earlier successful run are not
                    // cleared here.
                    context.SetVariable(ResultVariable, "_Error", ex.Message);
                }

                return Task.FromResult(Failure(ex.Message));
            }
        }

        private VisionRegion CreateRegion(IFlowContext context)
        {
            var center = new VisionPoint(CenterX, CenterY);
            // For Polygon, PointsVariable and PointsText are both handed to ResolvePoints, along
            // with the parameter name, to produce the point list.
            return RoiType switch
            {
                "Circle" => VisionGeometryNodeHelpers.CreateCircleRegion(center, Radius),
                "RotatedRectangle" => VisionGeometryNodeHelpers.CreateRotatedRectRegion(center, Width, Height, AngleInDegrees),
                "Polygon" => VisionGeometryNodeHelpers.CreatePolygonRegion(VisionGeometryNodeHelpers.ResolvePoints(context, PointsVariable, PointsText, nameof(PointsText))),
                _ => VisionGeometryNodeHelpers.CreateRectangleRegion(center, Width, Height)
            };
        }

        /// <summary>
        /// Every value is written under the resolved key plus a suffix; for example, key Roi1 gives
        /// Roi1, Roi1_Shape, Roi1_Bounds, Roi1_X and so on. All of them come from the region built
        /// by the helpers, not from the raw parameters, so a polygon's bounds and center reflect
        /// its points.
        /// </summary>
        private static void WriteRegionVariables(IFlowContext context, string key, VisionRegion region, VisionOverlayGraphic overlay)
        {
            context.SetVariable(key, region);
            context.SetVariable(key + "_Shape", region.Shape.ToString());
            context.SetVariable(key + "_Bounds", region.Bounds);
            context.SetVariable(key + "_X", region.Bounds.X);
            context.SetVariable(key + "_Y", region.Bounds.Y);
            context.SetVariable(key + "_Width", region.Bounds.Width);
            context.SetVariable(key + "_Height", region.Bounds.Height);
            context.SetVariable(key + "_Center", region.Bounds.Center);
            context.SetVariable(key + "_CenterX", region.Bounds.Center.X);
            context.SetVariable(key + "_CenterY", region.Bounds.Center.Y);
            context.SetVariable(key + "_Angle", region.AngleInDegrees);
            context.SetVariable(key + "_Points", region.Points);
            context.SetVariable(key + "_Overlay", overlay);
            // For a circle, the radius is recovered from the region bounds rather than the Radius
            // parameter. Bounds 60 wide give a radius of 30, placed at the bounds' center. Other
            // shapes get no _Circle or _Radius entries.
            if (region.Shape == VisionRegionShape.Circle)
            {
                var circle = new VisionCircle(region.Bounds.Center, region.Bounds.Width / 2d);
                context.SetVariable(key + "_Circle", circle);
                context.SetVariable(key + "_Radius", circle.Radius);
            }
            if (region.Shape == VisionRegionShape.RotatedRect)
            {
                // The overlay's rotated rectangle, rebuilt from the bounds' center, the side lengths
                // between the region's corner points and the region angle, so it matches the stored
                // region rather than the raw parameters.
                context.SetVariable(key + "_RotatedRect", overlay.RotatedRect);
            }
        }
    }
}
