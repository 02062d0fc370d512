/*
 * Reads an image from a flow variable, pairs it with optional overlay graphics and packages both
 * as a display frame for a named window. ExecuteAsync builds the frame and records it in the
 * context through WriteDisplayFrame. It publishes the frame only when a display service was
 * injected; otherwise the frame exists only in flow variables. WriteDisplayFrame and
 * ResolveOverlays are internal and static, so they work only from their arguments. Any exception
 * is logged and returned as a Failure.
 */
using Plugin.FlowNodes.Vision.Services;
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
    /// 显示图像节点。
    /// </summary>
    [Transient]
    [FlowNode("DisplayImage", FlowNodeGroup.Display, "显示图像", Icon = "Image", IconAsset = "GroupShow.png")]
    public class DisplayImageNode : FlowNodeBase
    {
        /// <summary>
        /// This is null when none is passed to the constructor, and then publishing is skipped.
        /// </summary>
        private readonly VisionDisplayService? _displayService;

        [Param(Label = "输入图像", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;

        [Param(Label = "窗口名称", Group = "参数", Order = 1)]
        public string WindowName { get; set; } = "ImageDisplay";

        [Param(Label = "缩放到窗口", Group = "模式", Order = 2)]
        public bool FitToWindow { get; set; } = true;

        [Param(Label = "叠加图形", Kind = ParamKind.Variable, Resource = "Variable", Group = "输入", Order = 3)]
        public ResourceValue OverlayVariable { get; set; } = ResourceValue.Empty;

        [Param(Label = "显示帧变量", Kind = ParamKind.Variable, Resource = "Variable", Group = "输出", Order = 4, Description = "为空时写入 Vision/display/{窗口名称}")]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public DisplayImageNode(ILogService? logger = null, VisionDisplayService? displayService = null) : base(logger)
        {
            Name = "显示图像";
            _displayService = displayService;
        }

        public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            try
            {
                var image = VisionNodeImageOps.GetImage(context, InputImage);
                var overlays = ResolveOverlays(context, OverlayVariable);
                // A blank window name falls back to ImageDisplay and any other name is trimmed. As
                // a result, " Main " and "Main" address the same window and the same default key.
                var frame = new VisionDisplayFrame
                {
                    WindowName = string.IsNullOrWhiteSpace(WindowName) ? "ImageDisplay" : WindowName.Trim(),
                    Image = image,
                    FitToWindow = FitToWindow,
                    Overlays = overlays,
                    Metadata = new Dictionary<string, object?>
                    {
                        ["SourceVariable"] = InputImage.ResolveNameOrDisplay(context),
                        ["OverlayVariable"] = OverlayVariable.ResolveNameOrDisplay(context)
                    }
                };

                WriteDisplayFrame(context, frame, ResultVariable);
                if (_displayService != null)
                {
                    // The cancellation token is only passed here. By this point the frame has
                    // already been written to the context, so cancelling the publish leaves those
                    // variables in place.
                    await _displayService.PublishAsync(frame, ct).ConfigureAwait(false);
                }

                Logger?.Debug($"显示帧已输出: {frame.WindowName}, {image.Width}x{image.Height}, overlays={overlays.Count}");
                return Success(frame, "Out");
            }
            catch (Exception ex)
            {
                Logger?.Error("显示图像失败: " + ex.Message);
                return Failure(ex.Message);
            }
        }

        internal static void WriteDisplayFrame(IFlowContext context, VisionDisplayFrame frame, ResourceValue resultVariable)
        {
            // Without a result variable, the key is derived from the trimmed window name, such as
            // Vision/display/ImageDisplay. Sub-values are stored under that key with /image,
            // /overlays, /fitToWindow and /result.
            var key = !resultVariable.IsEmpty
                ? resultVariable.ResolveVariableName(context, string.Empty)
                : "Vision/display/" + frame.WindowName;
            var result = VisionResult.FromDisplayFrame(frame);
            context.SetVariable(key, frame);
            context.SetVariable(key + "/image", frame.Image);
            context.SetVariable(key + "/overlays", frame.Overlays);
            context.SetVariable(key + "/fitToWindow", frame.FitToWindow);
            context.SetVariable(key + "/result", result);
            // These two shared keys are overwritten on every call regardless of window, so they
            // hold whichever frame and result were written last.
            context.SetVariable("Vision/display/current", frame);
            context.SetVariable("Vision/result/current", result);
        }

        internal static IReadOnlyList<VisionOverlayGraphic> ResolveOverlays(IFlowContext context, ResourceValue overlayVariable)
        {
            if (overlayVariable.IsEmpty)
            {
                return Array.Empty<VisionOverlayGraphic>();
            }

            // The variable is read by its raw Path. Pattern order matters. A display frame
            // contributes its own overlays, and a single graphic is wrapped in a one-item array. A
            // list already readable by index is returned as is, and only other sequences are
            // copied with ToList. Null or any other type gives an empty list.
            var value = context.GetVariable<object>(overlayVariable.Path);
            return value switch
            {
                VisionDisplayFrame frame => frame.Overlays,
                VisionOverlayGraphic overlay => new[] { overlay },
                IReadOnlyList<VisionOverlayGraphic> overlays => overlays,
                IEnumerable<VisionOverlayGraphic> overlays => overlays.ToList(),
                _ => Array.Empty<VisionOverlayGraphic>()
            };
        }
    }
}
