/*
 * Captures one image from a named camera within an optional timeout and returns it on the
 * "Success" port. ExecuteAsync resolves the camera through CameraSelection and links the caller's
 * token with a timeout token. It then awaits CaptureAsync and stores the image with
 * ImageNodeVariables when a result variable is chosen. Cancellation from either token is reported
 * as a timeout failure; any other exception becomes a Failure carrying its message.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Capture an image from a connected camera.
/// </summary>
[Transient]
[FlowNode("CameraCapture", FlowNodeGroup.Camera, "Camera Capture", Icon = "Camera", IconAsset = "ImgInput.png")]
public class CameraCaptureNode : FlowNodeBase
{
    /// <summary>
    /// May be null when no vision system was injected; RequireCamera then throws, so the node fails
    /// when it runs, not when it is constructed.
    /// </summary>
    private readonly IVisionSystem? _cameraManager;

    [Param(Label = "Camera", Kind = ParamKind.Select, OptionsProvider = "Camera", Group = "Connection", Order = 0, Required = true)]
    public string CameraName { get; set; } = string.Empty;

    /// <summary>
    /// Zero turns the timeout off, so only the caller's token can cancel the capture.
    /// </summary>
    [Param(Label = "Timeout", Group = "Parameters", Order = 2)]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public int TimeoutMs { get; set; } = 5000;

    [Param(Label = "Result Variable", Kind = ParamKind.Resource, Resource = "Variable", Group = "Output", Order = 1)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CameraCaptureNode(ILogService? logger = null, IVisionSystem? cameraManager = null) : base(logger)
    {
        Name = "Camera Capture";
        _cameraManager = cameraManager;
    }

    protected override void InitializePorts()
    {
        // These ports replace the base defaults, so success is returned on "Success".
        _inputPorts.Add(new FlowPort("In", typeof(object), isRequired: true));
        _outputPorts.Add(new FlowPort("Success", typeof(object), isRequired: false));
        _outputPorts.Add(new FlowPort("Failure", typeof(object), isRequired: false));
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug("Camera capture: " + CameraName);

        try
        {
            var camera = CameraSelection.RequireCamera(_cameraManager, CameraName);

            // With TimeoutMs at 0, a plain source that is never cancelled is created, so both
            // branches yield a disposable source for the using statement.
            using var timeoutCts = TimeoutMs > 0
                ? new CancellationTokenSource(TimeoutMs)
                : new CancellationTokenSource();
            // The linked source cancels when either the caller's token or the timer fires; with
            // the default 5000 ms, the capture is abandoned after five seconds even if the flow
            // keeps running.
            using var linkedCts = TimeoutMs > 0
                ? CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(ct);

            var image = await camera.CaptureAsync(linkedCts.Token);
            // A null image is treated as a failure directly, without passing through the catch
            // blocks or their logging.
            if (image is null)
                return Failure("拍照失败：未得到图像。");

            if (!ResultVariable.IsEmpty)
                ImageNodeVariables.Set(context, context.ResolveVariableName(ResultVariable, string.Empty), image);
            Logger?.Debug($"Camera captured: {image.Width}x{image.Height}");
            return Success(image, "Success");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also lands here and gets the timeout message, because the two
            // causes are not told apart.
            Logger?.Warn("Camera capture timeout");
            return Failure("拍照超时：未得到图像。");
        }
        catch (Exception ex)
        {
            Logger?.Error("Camera capture error: " + ex.Message);
            return Failure(ex.Message);
        }
    }
}
