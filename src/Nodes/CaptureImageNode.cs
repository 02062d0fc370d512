/*
 * Applies exposure and gain to a named camera, captures one image and returns it on "Out". The
 * camera is resolved through CameraSelection before the settings are applied. The image is stored
 * with ImageNodeVariables only when a result variable is chosen. The capture waits only on the
 * caller's token, with no timeout of its own, and every exception, cancellation included, becomes
 * a Failure.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Capture image node - captures an image from a connected camera.
/// </summary>
[Transient]
[FlowNode("CaptureImage", FlowNodeGroup.Camera, "Capture Image", Icon = "Camera", IconAsset = "ImgInput.png")]
public class CaptureImageNode : FlowNodeBase
{
    private readonly IVisionSystem? _cameraManager;

    [Param(Label = "Camera", Kind = ParamKind.Select, OptionsProvider = "Camera", Group = "Input", Order = 0, Required = true)]
    public string CameraName { get; set; } = string.Empty;

    [Param(Label = "Exposure", Group = "Parameters", Order = 1)]
    [ParamRange(1, 1000000, Step = 100, Unit = "us")]
    public int ExposureTime { get; set; } = 10000;

    [Param(Label = "Gain", Group = "Parameters", Order = 2)]
    [ParamRange(0, 100, Step = 0.1)]
    public double Gain { get; set; } = 1.0;

    [Param(Label = "Result Variable", Kind = ParamKind.Resource, Resource = "Variable", Group = "Output", Order = 3)]
    public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

    public CaptureImageNode(ILogService? logger = null, IVisionSystem? cameraManager = null) : base(logger)
    {
        Name = "Capture Image";
        _cameraManager = cameraManager;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        Logger?.Debug("Capture image: " + CameraName);

        try
        {
            var camera = RequireCamera();

            // Exposure, in microseconds, and gain are set on every run, ahead of CaptureAsync.
            camera.SetExposure(ExposureTime);
            camera.SetGain(Gain);

            var image = await camera.CaptureAsync(ct);
            // A null image is turned into a failure directly, without going through the catch
            // block.
            if (image is null)
            {
                Logger?.Warn("Image capture failed");
                return Failure("拍照失败：未得到图像。");
            }

            if (!ResultVariable.IsEmpty)
                ImageNodeVariables.Set(context, context.ResolveVariableName(ResultVariable, string.Empty), image);
            // Data can be null here; the log then reports 0 bytes rather than throwing.
            Logger?.Debug($"Image captured: {image.Width}x{image.Height}, {image.Data?.Length ?? 0} bytes");
            return Success(image, "Out");
        }
        catch (Exception ex)
        {
            Logger?.Error("Image capture error: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Reads CameraName at call time, so the lookup uses whatever the parameter holds when the node
    /// runs.
    /// </summary>
    private ICamera RequireCamera() => CameraSelection.RequireCamera(_cameraManager, CameraName);
}
