/*
 * Supplies the selectable camera choices for parameters that use the Camera options provider,
 * built from the cameras the vision system reports at call time.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Providers;

/// <summary>
/// 摄像头参数选项提供者。
/// </summary>
[Singleton<IParamOptionsProvider>]
public sealed class CameraOptionsProvider : IParamOptionsProvider
{
    private readonly IVisionSystem? _cameraManager;

    /// <summary>
    /// 生成摄像头选项实例。
    /// </summary>
    public CameraOptionsProvider(IVisionSystem? cameraManager = null)
    {
        _cameraManager = cameraManager;
    }

    /// <summary>
    /// 获取参数选项提供者名称。
    /// </summary>
    public string Name => "Camera";

    /// <summary>
    /// 生成摄像头参数选项。
    /// </summary>
    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        // Without an injected vision system the option list is empty rather than an error.
        if (_cameraManager == null)
        {
            return Array.Empty<ParamOptionInfo>();
        }

        // Each camera's Id serves as both the stored value and the label, with the id, serial
        // number and connection state attached as metadata read when Provide runs.
        return _cameraManager.Cameras.Select(camera => new ParamOptionInfo
        {
            Value = camera.Id,
            Label = camera.Id,
            Metadata = new Dictionary<string, object?>
            {
                ["CameraId"] = camera.Id,
                ["SerialNo"] = camera.SerialNo,
                ["IsConnected"] = camera.IsConnected
            }
        }).ToList();
    }
}
