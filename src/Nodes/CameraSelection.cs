/*
 * Looks up a camera by name for the camera nodes, turning a missing vision service, a blank name
 * or an unknown camera into exceptions that those nodes report as failures.
 */
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Nodes;

internal static class CameraSelection
{
    public static ICamera RequireCamera(IVisionSystem? cameraManager, string cameraName)
    {
        if (cameraManager is null)
            throw new InvalidOperationException("相机服务不可用。");
        // The name is trimmed first, so surrounding spaces never reach GetCamera or the error
        // message.
        var name = cameraName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("未选择相机。");
        return cameraManager.GetCamera(name)
               ?? throw new KeyNotFoundException($"未找到相机 {name}。");
    }
}
