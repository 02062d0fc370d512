/*
 * Connects or disconnects a named camera according to Mode and reports the resulting state on
 * "Out". The camera is resolved through CameraSelection. Connecting is skipped when the camera
 * already reports IsConnected, and a false return from ConnectAsync becomes a Failure.
 */
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Nodes;

/// <summary>
/// Connect or disconnect a specific camera.
/// </summary>
[Transient]
[FlowNode("CameraConnect", FlowNodeGroup.Camera, "Camera Connect", Icon = "Plug", IconAsset = "NodeAction.png")]
public class CameraConnectNode : FlowNodeBase
{
    private readonly IVisionSystem? _cameraManager;

    [Param(Label = "Camera", Kind = ParamKind.Select, OptionsProvider = "Camera", Group = "Connection", Order = 0, Required = true)]
    public string CameraName { get; set; } = "Webots-hand_cam";

    [Param(Label = "Mode", Kind = ParamKind.Select, Group = "Connection", Order = 1)]
    [ParamOption("Connect", "连接")]
    [ParamOption("Disconnect", "断开")]
    public string Mode { get; set; } = "Connect";

    public CameraConnectNode(ILogService? logger = null, IVisionSystem? cameraManager = null) : base(logger)
    {
        Name = "Camera Connect";
        _cameraManager = cameraManager;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            var camera = CameraSelection.RequireCamera(_cameraManager, CameraName);

            // Only "Disconnect", in any letter case, disconnects; every other Mode value,
            // including an empty or unknown one, falls through to the connect path.
            if (string.Equals(Mode, "Disconnect", StringComparison.OrdinalIgnoreCase))
            {
                await camera.DisconnectAsync(ct).ConfigureAwait(false);
                Logger?.Info("Camera disconnected: " + CameraName);
                // The payload is an anonymous object carrying the camera name and its connection
                // state after this run.
                return Success(new { CameraName, Connected = false }, "Out");
            }

            // A camera that is already connected is left as it is, so running the node again does
            // not reconnect it.
            if (camera.IsConnected)
            {
                Logger?.Debug("Camera already connected: " + CameraName);
                return Success(new { CameraName, Connected = true }, "Out");
            }

            var ok = await camera.ConnectAsync(ct).ConfigureAwait(false);
            if (!ok)
            {
                return Failure("相机连接失败: " + CameraName);
            }

            Logger?.Info("Camera connected: " + CameraName);
            return Success(new { CameraName, Connected = true }, "Out");
        }
        catch (Exception ex)
        {
            // Exceptions from the lookup, the disconnect or the connect, cancellation included,
            // all end here as a Failure with the exception message.
            Logger?.Error("Camera connect error: " + ex.Message);
            return Failure(ex.Message);
        }
    }
}
