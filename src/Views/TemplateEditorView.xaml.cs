/*
 * Code-behind for the template editor: it loads the XAML and, when given a view model, sets it as
 * DataContext so the markup's bindings do the rest.
 */
using Plugin.FlowNodes.Vision.ViewModels;
using SDM.UI.Controls;
using SDM.UI.Foundation;

namespace Plugin.FlowNodes.Vision.Views;

/// <summary>
/// 模板编辑器视图，包含用于编辑模板的图像查看器。
/// </summary>
public partial class TemplateEditorView : ThemedUserControl
{
    /// <summary>
    /// 初始化模板编辑器视图。
    /// </summary>
    public TemplateEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 使用指定的视图模型初始化模板编辑器视图。
    /// </summary>
    public TemplateEditorView(TemplateEditorViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
