/*
 * Hosts the calibration workbench and sends each region the user draws in the image viewer to the
 * view model as a new pixel point. Only the constructor that takes a view model sets this up.
 */
using Plugin.FlowNodes.Vision.ViewModels;
using SDM.UI.Controls;
using SDM.UI.Foundation;
using System.Windows.Controls;

namespace Plugin.FlowNodes.Vision.Views;

/// <summary>
/// 标定工程工作台视图，聚焦于画框、输入、预览、求解与管理。
/// </summary>
public partial class CalibrationWorkbenchView : ThemedUserControl
{
    /// <summary>
    /// 初始化标定工程工作台视图的新实例。
    /// </summary>
    public CalibrationWorkbenchView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 使用指定的视图模型初始化标定工程工作台视图的新实例。
    /// </summary>
    public CalibrationWorkbenchView(CalibrationWorkbenchViewModel viewModel) : this()
    {
        DataContext = viewModel;
        ImageViewer.RoiRegionCreated += OnRoiRegionCreated;
    }

    /// <summary>
    /// 处理图像查看器中新画出 ROI 区域的事件，并将选区转入视图模型。
    /// </summary>
    private void OnRoiRegionCreated(object? sender, RoiRegionChangedEventArgs e)
    {
        // The type is checked each time the event fires. If DataContext is later replaced by some
        // other object, the region is silently dropped.
        if (DataContext is CalibrationWorkbenchViewModel viewModel)
        {
            viewModel.AddPixelPointFromRegion(e.Region);
        }
    }
}
