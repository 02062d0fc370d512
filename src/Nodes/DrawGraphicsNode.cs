/*
 * Builds one overlay graphic from the node's settings and appends it to an overlay list kept in a
 * flow variable. ExecuteAsync first replaces ${name} placeholders in Text with context variable
 * values. CreateGraphic then fills every geometry field of the graphic from the same X, Y, Width
 * and Height, and the graphic type decides which of those fields matter. The prior list comes from
 * DisplayImageNode.ResolveOverlays using the input variable. The extended list and the new graphic
 * are written back under the output name, and the graphic is returned on the Out port.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    [FlowNode(
        "DrawGraphics",
        FlowNodeGroup.Display,
        "绘制图形",
        Icon = "Edit",
        IconAsset = "NodeAction.png")]
    [Transient]
    public class DrawGraphicsNode : FlowNodeBase
    {
        [Param(Label = "图形类型", Kind = ParamKind.Enum, Group = "模式", Order = 0)]
        [ParamOption("Point", "点")]
        [ParamOption("Line", "线")]
        [ParamOption("Circle", "圆")]
        [ParamOption("Rectangle", "矩形")]
        [ParamOption("Text", "文本")]
        public string GraphicType { get; set; } = "Point";

        [Param(Label = "X 坐标", Group = "ROI", Order = 1)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double X { get; set; } = 0;

        [Param(Label = "Y 坐标", Group = "ROI", Order = 2)]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Y { get; set; } = 0;

        /// <summary>
        /// Width serves as rectangle width, circle radius and line end X at once, because
        /// CreateGraphic copies it into all three fields.
        /// </summary>
        [Param(Label = "宽/半径", Group = "ROI", Order = 3, Description = "宽度 / 半径 / 结束 X")]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Width { get; set; } = 10;

        [Param(Label = "高/结束 Y", Group = "ROI", Order = 4, Description = "高度 / 结束 Y")]
        [ParamRange(0, 100000, Step = 1, Unit = "px")]
        public double Height { get; set; } = 10;

        [Param(Label = "颜色", Kind = ParamKind.Enum, Group = "模式", Order = 5)]
        [ParamOption("Red", "红")]
        [ParamOption("Green", "绿")]
        [ParamOption("Blue", "蓝")]
        [ParamOption("Yellow", "黄")]
        [ParamOption("White", "白")]
        public string Color { get; set; } = "Green";

        [Param(Label = "文本内容", Group = "参数", Order = 6, Description = "用于 Text 类型，支持 ${变量}")]
        public string Text { get; set; } = string.Empty;

        [Param(Label = "窗口名称", Group = "参数", Order = 7)]
        public string WindowName { get; set; } = "ImageDisplay";

        [Param(Label = "输入叠加", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 8)]
        public ResourceValue InputOverlayVariable { get; set; } = ResourceValue.Empty;

        [Param(Label = "输出叠加", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 9, Description = "为空时写入 Vision/display/{窗口名称}/overlays")]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public DrawGraphicsNode(ILogService? logger = null)
            : base(logger)
        {
            Name = "绘制图形";
        }

        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                // Placeholders are resolved before the graphic is built, so the stored graphic
                // carries the final text rather than the template.
                var text = ResolveVariables(Text, context);
                var graphic = CreateGraphic(text);

                // 存储图形信息
                var overlays = DisplayImageNode.ResolveOverlays(context, InputOverlayVariable).ToList();
                overlays.Add(graphic);
                // An explicit output variable wins; otherwise the name is per window, e.g.
                // WindowName "ImageDisplay" gives "Vision/display/ImageDisplay/overlays".
                var outputName = !ResultVariable.IsEmpty
                    ? context.ResolveVariableName(ResultVariable, string.Empty)
                    : $"Vision/display/{WindowName}/overlays";
                context.SetVariable(outputName, overlays);
                // The "/last" suffix holds only the newest graphic, e.g.
                // "Vision/display/ImageDisplay/overlays/last", so readers need not index the list.
                context.SetVariable($"{outputName}/last", graphic);

                Logger?.Debug($"叠加图形已输出: {GraphicType}, 颜色: {Color}, count={overlays.Count}");

                return Task.FromResult(Success(graphic, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"绘制图形失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// Every geometry field is set regardless of type. For example, X=5, Y=7, Width=10,
        /// Height=20 gives Position (5,7), EndPosition (10,20), Bounds at (5,7) of size 10x20, and
        /// a circle centred at (5,7) with radius 10. Style uses a fixed font size of 14 and
        /// thickness of 1, and Metadata keeps the raw GraphicType string.
        /// </summary>
        private VisionOverlayGraphic CreateGraphic(string text)
        {
            var graphicType = ResolveGraphicType(GraphicType);
            return new VisionOverlayGraphic
            {
                Layer = WindowName,
                Type = graphicType,
                Position = new VisionPoint(X, Y),
                EndPosition = new VisionPoint(Width, Height),
                Bounds = new VisionRect(X, Y, Width, Height),
                Circle = new VisionCircle(new VisionPoint(X, Y), Width),
                Text = text,
                Style = new VisionOverlayStyle
                {
                    StrokeColor = Color,
                    FontSize = 14,
                    StrokeThickness = 1
                },
                Metadata = new Dictionary<string, object>
                {
                    ["OriginalType"] = GraphicType,
                    ["WindowName"] = WindowName
                }
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Point", an empty string or any unlisted value
        /// all map to Point.
        /// </summary>
        private static VisionOverlayGraphicType ResolveGraphicType(string graphicType)
        {
            return graphicType switch
            {
                "Line" => VisionOverlayGraphicType.Line,
                "Circle" => VisionOverlayGraphicType.Circle,
                "Rectangle" => VisionOverlayGraphicType.Rectangle,
                "Text" => VisionOverlayGraphicType.Text,
                _ => VisionOverlayGraphicType.Point
            };
        }

        /// <summary>
        /// Tries each context variable in turn, replacing "${key}" with the value's ToString and
        /// using an empty string for null values. For example, "Count=${n}" with n=3 gives
        /// "Count=3". Placeholders with no matching variable are left as they are. Because
        /// replacements run in sequence, a substituted value that itself contains ${other} can be
        /// replaced by a later key.
        /// </summary>
        private string ResolveVariables(string text, IFlowContext context)
        {
            // Null or empty text is returned unchanged, without scanning the variables.
            if (string.IsNullOrEmpty(text)) return text;

            foreach (var kvp in context.Variables)
            {
                text = text.Replace($"${{{kvp.Key}}}", kvp.Value?.ToString() ?? "");
            }

            return text;
        }
    }
}
