using System.Windows.Media.Imaging;
using Plugin.FlowNodes.Vision.Services;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.ViewModels;

/// <summary>
/// 视觉显示面板 ViewModel：跟随显示服务发布的帧，保存最新一帧供视图显示。
/// </summary>
[Transient]
public sealed class VisionDisplayViewModel : ObservableObject
{
    private VisionDisplayFrame? _frame;
    private BitmapSource? _image;

    public VisionDisplayViewModel(VisionDisplayService displayService)
    {
        ArgumentNullException.ThrowIfNull(displayService);
        // Frames are published on the flow's thread; the bitmap is frozen, and WPF marshals the
        // property change of a bound scalar property to the UI thread.
        displayService.FramePublished += (_, frame) => Show(frame);
        if (displayService.CurrentFrame is { } current)
        {
            Show(current);
        }
    }

    /// <summary>
    /// 最新显示帧。
    /// </summary>
    public VisionDisplayFrame? Frame
    {
        get => _frame;
        private set => SetProperty(ref _frame, value);
    }

    /// <summary>
    /// 最新显示帧的图像。
    /// </summary>
    public BitmapSource? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }

    private void Show(VisionDisplayFrame frame)
    {
        Frame = frame;
        Image = VisionWorkbenchImageHelper.ToBitmapSource(frame.Image);
    }
}
