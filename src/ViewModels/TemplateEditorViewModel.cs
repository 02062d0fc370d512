/*
 * Backs a template-editing panel: the user loads a source image, draws an ROI over it, crops the
 * selected rectangle into a template file or picks an existing template file, and then tests
 * matching against the loaded image. The loaded image in _sourceImage and TemplatePath are the
 * shared state every step reads, so an image must be loaded before saving or testing, and a
 * template path must exist before testing. Commands re-check their CanExecute conditions only when
 * CommandManager.InvalidateRequerySuggested is raised, so each state change that affects them
 * raises it. Matches come back as flat TemplateMatchPreviewItem rows for the list, plus rectangle
 * overlays drawn on the preview.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Input;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Controls;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.ViewModels;

/// <summary>
/// 模板编辑调试面板 ViewModel。
/// </summary>
[Transient]
public sealed class TemplateEditorViewModel : ObservableObject
{
    private readonly IImageCodec _imageCodec;
    private readonly IImagePreprocessor _preprocessor;
    private readonly ITemplateMatcher _templateMatcher;
    /// <summary>
    /// Optional; when it is null, the open and save dialogs yield no file name, so load, save and
    /// pick-template do nothing.
    /// </summary>
    private readonly IFileDialogService? _fileDialogService;
    /// <summary>
    /// Owned by this view model: it is disposed when a new image replaces it, and crop and match
    /// both read it.
    /// </summary>
    private CapturedImage? _sourceImage;
    private BitmapSource? _previewImage;
    private RoiRegion? _selectedRegion;
    private RoiToolMode _toolMode = RoiToolMode.Rectangle;
    private ImageFitMode _fitMode = ImageFitMode.Fit;
    private string _imagePath = string.Empty;
    private string _templatePath = string.Empty;
    /// <summary>
    /// Default threshold; the MinScore setter keeps later values within 0..1.
    /// </summary>
    private double _minScore = 0.7;
    private string _statusText = Loc.T("Vision.StatusTemplateHint", "加载图像后，用矩形 ROI 框选模板区域。");

    public TemplateEditorViewModel(
        IImageCodec imageCodec,
        IImagePreprocessor preprocessor,
        ITemplateMatcher templateMatcher,
        IFileDialogService? fileDialogService = null)
    {
        _imageCodec = imageCodec;
        _preprocessor = preprocessor;
        _templateMatcher = templateMatcher;
        _fileDialogService = fileDialogService;

        Regions = new ObservableCollection<RoiRegion>();
        Overlays = new ObservableCollection<VisionOverlay>();
        Matches = new ObservableCollection<TemplateMatchPreviewItem>();
        // ClearRois depends on Regions.Count, so ROIs added or removed from the view must trigger
        // a requery to enable or disable it.
        Regions.CollectionChanged += OnRegionsCollectionChanged;

        // Each async handler catches its own exceptions and reports them through StatusText, so a
        // failure shows up as status text.
        LoadImageCommand = new RelayCommand(async _ => await LoadImageAsync());
        SetToolCommand = new RelayCommand(SetTool);
        ClearRoisCommand = new RelayCommand(ClearRois, _ => Regions.Count > 0);
        SaveTemplateCommand = new RelayCommand(async _ => await SaveTemplateAsync(), _ => CanSaveTemplate);
        LoadTemplateCommand = new RelayCommand(LoadTemplate);
        TestMatchCommand = new RelayCommand(async _ => await TestMatchAsync(), _ => CanTestMatch);
        // Enabled whenever a path is set, even if the file no longer exists, unlike TestMatch,
        // which also checks File.Exists.
        CopyNodePathCommand = new RelayCommand(_ => CopyNodePath(), _ => !string.IsNullOrWhiteSpace(TemplatePath));
    }

    /// <summary>
    /// ROI 集合变化后通知命令重新评估 CanExecute 状态。
    /// </summary>
    private static void OnRegionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// ROI 集合。
    /// </summary>
    public ObservableCollection<RoiRegion> Regions { get; }

    /// <summary>
    /// 叠加层集合。
    /// </summary>
    public ObservableCollection<VisionOverlay> Overlays { get; }

    /// <summary>
    /// 匹配结果列表。
    /// </summary>
    public ObservableCollection<TemplateMatchPreviewItem> Matches { get; }

    /// <summary>
    /// 预览图像。
    /// </summary>
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    /// <summary>
    /// 选中 ROI。
    /// </summary>
    public RoiRegion? SelectedRegion
    {
        get => _selectedRegion;
        set
        {
            // SetProperty returns true only when the value actually changed, so the requery runs
            // only on a real selection change.
            if (SetProperty(ref _selectedRegion, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// ROI 工具。
    /// </summary>
    public RoiToolMode ToolMode
    {
        get => _toolMode;
        set => SetProperty(ref _toolMode, value);
    }

    /// <summary>
    /// 图像适配模式。
    /// </summary>
    public ImageFitMode FitMode
    {
        get => _fitMode;
        set => SetProperty(ref _fitMode, value);
    }

    /// <summary>
    /// 当前图像路径。
    /// </summary>
    public string ImagePath
    {
        get => _imagePath;
        private set => SetProperty(ref _imagePath, value);
    }

    /// <summary>
    /// 当前模板路径。
    /// </summary>
    public string TemplatePath
    {
        get => _templatePath;
        private set
        {
            if (SetProperty(ref _templatePath, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// 最小匹配分数。
    /// </summary>
    public double MinScore
    {
        get => _minScore;
        // Out-of-range input is clamped rather than rejected: 1.3 becomes 1 and -0.2 becomes 0.
        set => SetProperty(ref _minScore, Math.Clamp(value, 0, 1));
    }

    /// <summary>
    /// 状态文本。
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// 加载图像命令。
    /// </summary>
    public ICommand LoadImageCommand { get; }

    /// <summary>
    /// 设置工具命令。
    /// </summary>
    public ICommand SetToolCommand { get; }

    /// <summary>
    /// 清空 ROI 命令。
    /// </summary>
    public ICommand ClearRoisCommand { get; }

    /// <summary>
    /// 保存模板命令。
    /// </summary>
    public ICommand SaveTemplateCommand { get; }

    /// <summary>
    /// 加载模板命令。
    /// </summary>
    public ICommand LoadTemplateCommand { get; }

    /// <summary>
    /// 测试匹配命令。
    /// </summary>
    public ICommand TestMatchCommand { get; }

    /// <summary>
    /// 复制节点路径命令。
    /// </summary>
    public ICommand CopyNodePathCommand { get; }

    /// <summary>
    /// Saving needs both a loaded image and a selected ROI whose shape is Rectangle; any other
    /// selected shape disables the command.
    /// </summary>
    private bool CanSaveTemplate => _sourceImage != null && SelectedRegion?.Shape == RoiShape.Rectangle;

    /// <summary>
    /// File.Exists is checked on every CanExecute query, so deleting the template file on disk
    /// disables testing at the next requery.
    /// </summary>
    private bool CanTestMatch => _sourceImage != null && !string.IsNullOrWhiteSpace(TemplatePath) && File.Exists(TemplatePath);

    private string? ShowOpenFileDialog(string title, string filter)
    {
        var result = _fileDialogService?.ShowOpenFileDialog(title, filter, null, false);
        // Single selection is requested, so only the first entry matters; a null result (no
        // service or a cancelled dialog) and an empty array both map to null.
        return result is { Length: > 0 } ? result[0] : null;
    }

    private async Task LoadImageAsync()
    {
        var fileName = ShowOpenFileDialog(
            Loc.T("Vision.DialogSelectTemplateEditImage", "选择模板编辑图像"),
            "Image Files|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|All Files|*.*");

        if (fileName == null)
        {
            return;
        }

        try
        {
            // Runs before any state changes, so an exception here leaves the current image, ROIs
            // and results untouched.
            var image = await _imageCodec.LoadAsync(fileName);
            PreviewImage = VisionWorkbenchImageHelper.ToBitmapSource(image);
            // The new image replaces (and releases) the old one only once its preview is made.
            _sourceImage?.Dispose();
            _sourceImage = image;
            ImagePath = fileName;
            // A new image invalidates all ROIs, overlays and match results drawn against the old
            // one, so they are cleared only after the load succeeds; a failed load keeps the
            // previous image and its state; the selection is reset with the regions.
            Regions.Clear();
            SelectedRegion = null;
            Overlays.Clear();
            Matches.Clear();
            StatusText = string.Format(Loc.T("Vision.StatusImageLoadedFormat", "已加载图像 {0}"), Path.GetFileName(fileName));
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc.T("Vision.StatusImageLoadFailedFormat", "加载图像失败: {0}"), ex.Message);
        }
    }

    private async Task SaveTemplateAsync()
    {
        if (_sourceImage == null || SelectedRegion == null)
        {
            return;
        }

        // The conditional call yields null without a dialog service, which the blank-name check
        // below treats as a cancel.
        var fileName = _fileDialogService?.ShowSaveFileDialog(
            Loc.T("Vision.DialogSaveTemplateImage", "保存模板图像"),
            "PNG Image|*.png|BMP Image|*.bmp|JPEG Image|*.jpg|All Files|*.*",
            "template.png",
            null);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        try
        {
            var region = VisionWorkbenchImageHelper.ToVisionRegion(SelectedRegion);
            // The region's shape is forced to Rectangle after conversion, so the crop always uses
            // a rectangular area.
            region.Shape = VisionRegionShape.Rectangle;
            // The cropped image is disposed when the method ends, after SaveAsync has written it.
            using var cropped = _preprocessor.Crop(_sourceImage, region);
            await _imageCodec.SaveAsync(cropped, fileName);
            // Set only after the save succeeds; this enables the test-match and copy-path commands
            // through the setter's requery.
            TemplatePath = fileName;
            StatusText = string.Format(Loc.T("Vision.StatusTemplateSavedFormat", "模板已保存: {0}"), Path.GetFileName(fileName));
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc.T("Vision.StatusTemplateSaveFailedFormat", "保存模板失败: {0}"), ex.Message);
        }
    }

    private void LoadTemplate()
    {
        var fileName = ShowOpenFileDialog(
            Loc.T("Vision.DialogSelectTemplateImage", "选择模板图像"),
            "Image Files|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|All Files|*.*");

        if (fileName != null)
        {
            // Only the path is recorded here; the file is not read until TestMatchAsync loads it.
            TemplatePath = fileName;
            StatusText = string.Format(Loc.T("Vision.StatusTemplateSelectedFormat", "已选择模板 {0}"), Path.GetFileName(fileName));
        }
    }

    private async Task TestMatchAsync()
    {
        if (_sourceImage == null || string.IsNullOrWhiteSpace(TemplatePath))
        {
            return;
        }

        try
        {
            // Both the template image and the created template are disposed at method exit;
            // templateImage.Width and Height are read inside the loop before that happens.
            using var templateImage = await _imageCodec.LoadAsync(TemplatePath);
            using var template = await _templateMatcher.CreateTemplateAsync(templateImage, new TemplateCreateOptions());
            // At most 10 matches at or above MinScore are requested; with MinScore 0.7, a
            // candidate scoring 0.65 is excluded.
            var result = await template.MatchAsync(_sourceImage, new TemplateMatchOptions
            {
                MinScore = MinScore,
                MaxCount = 10
            });

            // Old results are cleared only once matching has succeeded, so an exception keeps the
            // previous list and overlays on screen.
            Matches.Clear();
            Overlays.Clear();
            // Highest score first, so scores 0.82 and 0.95 list as 0.95 then 0.82; Matches and
            // Overlays are filled in the same order, index for index.
            foreach (var match in result.Matches.OrderByDescending(match => match.Score))
            {
                Matches.Add(new TemplateMatchPreviewItem
                {
                    X = match.X,
                    Y = match.Y,
                    Score = match.Score,
                    Angle = match.Angle,
                    Scale = match.Scale
                });
                // The box takes its size from the template image's pixel dimensions at the match's
                // X/Y, and its label shows the score to three decimals with a culture-invariant
                // point: 0.91234 shows as "0.912".
                Overlays.Add(new VisionOverlay
                {
                    Kind = VisionOverlayKind.Rectangle,
                    X = match.X,
                    Y = match.Y,
                    Width = templateImage.Width,
                    Height = templateImage.Height,
                    Stroke = Brushes.DeepSkyBlue,
                    StrokeThickness = 2,
                    Text = match.Score.ToString("F3", CultureInfo.InvariantCulture)
                });
            }

            // Success picks the message, and the count shown is result.Count as reported by the
            // matcher, not the number of rows added.
            StatusText = result.Success
                ? string.Format(Loc.T("Vision.StatusMatchDoneFormat", "匹配完成，找到 {0} 个目标。"), result.Count)
                : Loc.T("Vision.StatusMatchNoneFound", "未找到满足阈值的匹配。");
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc.T("Vision.StatusMatchFailedFormat", "匹配验证失败: {0}"), ex.Message);
        }
    }

    private void CopyNodePath()
    {
        // Copies the path as it stands, without checking that the file still exists.
        Clipboard.SetText(TemplatePath);
        StatusText = Loc.T("Vision.StatusTemplatePathCopied", "已复制模板路径，可粘贴到 TemplateMatch 节点。");
    }

    private void ClearRois(object? _)
    {
        Regions.Clear();
        // Clearing the collection does not reset the selection by itself, so it is reset here to
        // keep save disabled.
        SelectedRegion = null;
        CommandManager.InvalidateRequerySuggested();
    }

    private void SetTool(object? parameter)
    {
        // Parsing ignores case, so "rectangle" selects RoiToolMode.Rectangle; a non-string or
        // unknown value leaves the tool unchanged, and a numeric string such as "0" is also
        // accepted by Enum.TryParse.
        if (parameter is string text &&
            Enum.TryParse(text, true, out RoiToolMode tool))
        {
            ToolMode = tool;
        }
    }
}

/// <summary>
/// 模板匹配预览结果项。
/// </summary>
public sealed class TemplateMatchPreviewItem
{
    /// <summary>
    /// 左上角 X。
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// 左上角 Y。
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// 匹配分数。
    /// </summary>
    public double Score { get; set; }

    /// <summary>
    /// 角度。
    /// </summary>
    public double Angle { get; set; }

    /// <summary>
    /// 缩放。
    /// </summary>
    public double Scale { get; set; }
}
