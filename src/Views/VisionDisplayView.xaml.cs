/*
 * Code-behind for the vision display. Both constructors load the XAML, and the second also sets
 * the supplied view model as DataContext without chaining to the first.
 */
using Plugin.FlowNodes.Vision.ViewModels;
using SDM.UI.Foundation;


namespace Plugin.FlowNodes.Vision.Views;

/// <summary>
/// 视觉显示视图。
/// </summary>
public partial class VisionDisplayView : ThemedUserControl
{
    /// <summary>
    /// 初始化显示视图。
    /// </summary>
    public VisionDisplayView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 使用指定的视图模型初始化显示视图。
    /// </summary>
    public VisionDisplayView(VisionDisplayViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
