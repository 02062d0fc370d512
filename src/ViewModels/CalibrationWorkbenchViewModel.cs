/*
 * Drives a calibration workbench. The user loads an image through the codec, turns point-shaped
 * ROI regions into pixel coordinates, types in the matching world coordinates and then runs a
 * 4-point or 9-point calibration. Points and LastResult are the shared state: Calculate writes
 * LastResult, and Validate, FormatResult and the command guards read it. Whenever the point list,
 * the selection or the result changes, the code calls CommandManager.InvalidateRequerySuggested.
 * Without that call the WPF buttons would keep stale enabled states, because their CanExecute
 * checks read Points.Count, SelectedPoint and LastResult. Points can also be saved to or loaded
 * from CSV, or copied to the clipboard as node parameters.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Controls;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.Calibration;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.ViewModels;

[Transient]
public sealed class CalibrationWorkbenchViewModel : ObservableObject
{
    private readonly IImageCodec    _imageCodec;
    /// <summary>
    /// Optional dependency. When it is null, the open and save dialogs yield no path, so the load
    /// and save actions return without doing anything.
    /// </summary>
    private readonly IFileDialogService? _fileDialogService;

    public CalibrationWorkbenchViewModel(
        IImageCodec imageCodec,
        IFileDialogService? fileDialogService = null)
    {
        _imageCodec       = imageCodec;
        _fileDialogService = fileDialogService;

        Points  = new ObservableCollection<CalibrationPointItem>();
        Regions = new ObservableCollection<RoiRegion>();
        // Any add, remove or clear on either collection re-queries the command guards, because
        // Calculate, Save and Copy are enabled by Points.Count.
        Points.CollectionChanged  += OnWorkspaceCollectionChanged;
        Regions.CollectionChanged += OnWorkspaceCollectionChanged;

        LoadImageCommand          = new RelayCommand(async _ => await LoadImageAsync());
        SetToolCommand            = new RelayCommand(SetTool);
        AddRowCommand             = new RelayCommand(_ => AddEmptyPoint());
        RemoveSelectedCommand     = new RelayCommand(RemoveSelected, _ => SelectedPoint is not null);
        ClearCommand              = new RelayCommand(Clear);
        // A calibration needs at least four points. Validate stays disabled until a calculation
        // succeeds.
        CalculateCommand          = new RelayCommand(_ => Calculate(), _ => Points.Count >= 4);
        ValidateCommand           = new RelayCommand(_ => Validate(), _ => LastResult?.Success == true);
        SavePointsCommand         = new RelayCommand(SavePoints, _ => Points.Count > 0);
        LoadPointsCommand         = new RelayCommand(LoadPoints);
        CopyNodeParamsCommand     = new RelayCommand(_ => CopyNodeParams(), _ => Points.Count > 0);
    }

    private static void OnWorkspaceCollectionChanged(
        object? sender, NotifyCollectionChangedEventArgs e)
        => CommandManager.InvalidateRequerySuggested();

    public ObservableCollection<CalibrationPointItem> Points  { get; }
    public ObservableCollection<RoiRegion>            Regions { get; }

    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    public RoiRegion? SelectedRegion
    {
        get => _selectedRegion;
        set => SetProperty(ref _selectedRegion, value);
    }

    public CalibrationPointItem? SelectedPoint
    {
        get => _selectedPoint;
        set
        {
            // The requery only runs when the selection actually changed, so that
            // RemoveSelectedCommand is enabled as soon as a row is selected.
            if (SetProperty(ref _selectedPoint, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public RoiToolMode   ToolMode
    {
        get => _toolMode;
        set => SetProperty(ref _toolMode, value);
    }

    public ImageFitMode  FitMode
    {
        get => _fitMode;
        set => SetProperty(ref _fitMode, value);
    }

    public string ImagePath { get => _imagePath; private set => SetProperty(ref _imagePath, value); }

    public string Model
    {
        get => _model;
        set => SetProperty(ref _model, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string ResultText
    {
        get => _resultText;
        private set => SetProperty(ref _resultText, value);
    }

    /// <summary>
    /// A plain auto-property with no change notification. The UI sees results through ResultText,
    /// and the guards see them through the explicit requery calls.
    /// </summary>
    public NPointCalibrationResult? LastResult { get; private set; }

    public ICommand LoadImageCommand { get; }
    public ICommand SetToolCommand { get; }
    public ICommand AddRowCommand { get; }
    public ICommand RemoveSelectedCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CalculateCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand SavePointsCommand { get; }
    public ICommand LoadPointsCommand { get; }
    public ICommand CopyNodeParamsCommand { get; }

    /// <summary>
    /// Only regions with the Point shape are turned into calibration rows. Other shapes are ignored
    /// and nothing changes.
    /// </summary>
    public void AddPixelPointFromRegion(RoiRegion region)
    {
        if (region.Shape != RoiShape.Point)
            return;

        var point = AddEmptyPoint();
        // Pixel coordinates are rounded to three decimals, for example 123.45678 becomes 123.457.
        point.PixelX = Math.Round(region.X, 3);
        point.PixelY = Math.Round(region.Y, 3);
        // The region's label is set to the new row's index, so the marker on the image and row Pn
        // show the same number.
        region.Label = point.Index.ToString(CultureInfo.InvariantCulture);
        SelectedPoint = point;
        StatusText = string.Format(
            Loc.T("Vision.StatusPixelPointCapturedFormat", "已采集像素点 P{0}: ({1:F3}, {2:F3})"),
            point.Index,
            point.PixelX,
            point.PixelY);
        CommandManager.InvalidateRequerySuggested();
    }

    // ---------- IO ----------

    private string? ShowOpenFileDialog(string title, string filter)
    {
        var files = _fileDialogService?.ShowOpenFileDialog(title, filter, multiSelect: false);
        // A cancelled dialog (empty array) and a missing service both give null, and callers treat
        // null as "do nothing".
        return files is { Length: > 0 } ? files[0] : null;
    }

    private async Task LoadImageAsync()
    {
        var path = ShowOpenFileDialog(
            Loc.T("Vision.DialogSelectCalibrationImage", "选择标定图像"),
            "Image Files|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|All Files|*.*");
        if (path is null) return;

        try
        {
            // The decoded image is disposed when the try block ends, after it has been converted
            // into the preview bitmap.
            using var image = await _imageCodec.LoadAsync(path);
            PreviewImage = VisionWorkbenchImageHelper.ToBitmapSource(image);
            ImagePath    = path;
            FitMode      = ImageFitMode.FitWidth;
            StatusText   = string.Format(
                Loc.T("Vision.StatusImageLoadedFormat", "已加载图像 {0}"),
                Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            StatusText = string.Format(
                Loc.T("Vision.StatusImageLoadFailedFormat", "加载图像失败: {0}"),
                ex.Message);
        }
    }

    private CalibrationPointItem AddEmptyPoint()
    {
        // Indexes are 1-based and follow the list position. With three rows present, the new row
        // gets Index 4.
        var item = new CalibrationPointItem { Index = Points.Count + 1 };
        Points.Add(item);
        CommandManager.InvalidateRequerySuggested();
        return item;
    }

    private void RemoveSelected(object? _)
    {
        if (SelectedPoint is null) return;
        Points.Remove(SelectedPoint);
        // Removing a row from the middle leaves a gap, so the rows are renumbered. Removing P2
        // from P1..P4 leaves P1, P2, P3.
        ReindexPoints();
        SelectedPoint = null;
        CommandManager.InvalidateRequerySuggested();
    }

    private void Clear()
    {
        Points.Clear();
        Regions.Clear();
        // Dropping the result disables Validate until the next calculation.
        LastResult = null;
        ResultText = string.Empty;
        StatusText = Loc.T("Vision.StatusCalibrationPointsCleared", "已清空标定点。");
        CommandManager.InvalidateRequerySuggested();
    }

    private void Calculate()
    {
        var pixels = Points.Select(point => (point.PixelX, point.PixelY)).ToList();
        var worlds = Points.Select(point => (point.WorldX, point.WorldY)).ToList();
        // The match is case-insensitive, and any other value takes the 4-point path. This includes
        // the default "Affine".
        LastResult = string.Equals(Model, "NinePoint", StringComparison.OrdinalIgnoreCase)
            ? NPointCalibration.Calibrate9Point(pixels, worlds)
            : NPointCalibration.Calibrate4Point(pixels, worlds);
        ResultText = FormatResult(LastResult);
        StatusText = LastResult.Success
            ? Loc.T("Vision.StatusCalibrationDone", "标定计算完成。")
            : Loc.T("Vision.StatusCalibrationFailedHint", "标定失败，请检查点数和点位分布。");
        CommandManager.InvalidateRequerySuggested();
    }

    private void Validate()
    {
        // A guard for direct calls. The command predicate already requires a successful result.
        if (LastResult?.Success != true) return;
        foreach (var point in Points)
        {
            var actual = LastResult.PixelToWorld(new VisionPoint(point.PixelX, point.PixelY));
            // Euclidean distance between the mapped pixel and the entered world point. A mapped
            // point (10.3, 5.4) against a world point (10, 5) gives an error of 0.5.
            point.Error = Math.Sqrt(Math.Pow(actual.X - point.WorldX, 2) + Math.Pow(actual.Y - point.WorldY, 2));
        }
        StatusText = Loc.T("Vision.StatusValidationDone", "验证完成，误差已写入点表。");
    }

    private void SavePoints(object? _)
    {
        var path = _fileDialogService?.ShowSaveFileDialog("Save calibration points", "Calibration CSV|*.csv|All Files|*.*", "calibration-points.csv");
        if (string.IsNullOrWhiteSpace(path)) return;
        // Invariant formatting writes '.' as the decimal separator. A culture comma would add
        // fields and break the five-column layout that LoadPoints expects.
        var lines = new[] { "Index,PixelX,PixelY,WorldX,WorldY" }
            .Concat(Points.Select(point => string.Join(",",
                point.Index,
                point.PixelX.ToString(CultureInfo.InvariantCulture),
                point.PixelY.ToString(CultureInfo.InvariantCulture),
                point.WorldX.ToString(CultureInfo.InvariantCulture),
                point.WorldY.ToString(CultureInfo.InvariantCulture))));
        File.WriteAllLines(path, lines);
        StatusText = string.Format(Loc.T("Vision.StatusCalibrationPointsSavedFormat", "已保存标定点 {0}"), Path.GetFileName(path));
    }

    private void LoadPoints()
    {
        var path = ShowOpenFileDialog("Load calibration points", "Calibration CSV|*.csv|All Files|*.*");
        if (path is null) return;
        // The file replaces every row. Regions and LastResult are not changed here.
        Points.Clear();
        // The first line is skipped as the header.
        foreach (var line in File.ReadLines(path).Skip(1))
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            // Lines with fewer than five fields are skipped. The index column in the file is
            // ignored and rows are renumbered in file order.
            if (parts.Length < 5) continue;
            Points.Add(new CalibrationPointItem
            {
                Index = Points.Count + 1,
                PixelX = ParseDouble(parts[1]),
                PixelY = ParseDouble(parts[2]),
                WorldX = ParseDouble(parts[3]),
                WorldY = ParseDouble(parts[4])
            });
        }
        StatusText = string.Format(Loc.T("Vision.StatusCalibrationPointsLoadedFormat", "已加载 {0} 组标定点。"), Points.Count);
        CommandManager.InvalidateRequerySuggested();
    }

    private void CopyNodeParams()
    {
        // Pairs are separated by ';' and the coordinates inside a pair by ','. Points (1,2) and
        // (3,4) give "PixelPoints=1,2;3,4".
        var pixelPoints = string.Join(";", Points.Select(point => point.PixelX.ToString(CultureInfo.InvariantCulture) + "," + point.PixelY.ToString(CultureInfo.InvariantCulture)));
        var worldPoints = string.Join(";", Points.Select(point => point.WorldX.ToString(CultureInfo.InvariantCulture) + "," + point.WorldY.ToString(CultureInfo.InvariantCulture)));
        Clipboard.SetText($"PixelPoints={pixelPoints}{Environment.NewLine}WorldPoints={worldPoints}");
        StatusText = Loc.T("Vision.StatusNodeParamsCopied", "已复制 NPointCalibration 节点参数。");
    }

    private void SetTool(object? parameter)
    {
        // Non-string parameters, and names that are not members of RoiToolMode, leave ToolMode
        // unchanged. Matching is case-insensitive.
        if (parameter is string text
            && Enum.TryParse<RoiToolMode>(text, ignoreCase: true, out var mode))
        {
            ToolMode = mode;
        }
    }

    private void ReindexPoints()
    {
        // Makes every Index equal to its list position plus one, the same numbering that
        // AddEmptyPoint and LoadPoints use.
        for (var i = 0; i < Points.Count; i++)
            Points[i].Index = i + 1;
    }

    /// <summary>
    /// Initial UI state: no ROI tool, fit-to-width, no image, the "Affine" model (which Calculate
    /// runs as 4-point) and a hint telling the user how to begin.
    /// </summary>
    private RoiToolMode   _toolMode = RoiToolMode.None;
    private ImageFitMode  _fitMode  = ImageFitMode.FitWidth;
    private string        _imagePath = string.Empty;
    private string        _model = "Affine";
    private string        _statusText = Loc.T("Vision.StatusCalibrationHint", "加载图像后，用“采点”在图上点选像素坐标，再填写机械坐标。");
    private string        _resultText = string.Empty;

    private static double ParseDouble(string text)
    {
        // Text that cannot be parsed, including empty fields, becomes 0 instead of failing the
        // whole load.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static string FormatResult(NPointCalibrationResult result)
    {
        // Only a successful result has meaningful transform values, so a failed result prints just
        // a failure message.
        if (!result.Success)
            return Loc.T("Vision.ResultCalibrationFailed", "标定失败");
        // Converts radians to degrees, so a rotation of π/2 is shown as 90.
        var rotation = result.Rotation * 180.0 / Math.PI;
        // Prints the two computed rows of the 2×3 affine matrix, with a fixed "0, 0, 1" third row
        // to show the full homogeneous 3×3 form.
        return string.Format(CultureInfo.InvariantCulture, """
Success=True
Error={0:F6}
ScaleX={1:F6}
ScaleY={2:F6}
Rotation={3:F6} deg
Matrix:
{4:F8}, {5:F8}, {6:F8}
{7:F8}, {8:F8}, {9:F8}
0, 0, 1
""", result.Error, result.ScaleX, result.ScaleY, rotation,
            result.TransformMatrix[0, 0], result.TransformMatrix[0, 1], result.TransformMatrix[0, 2],
            result.TransformMatrix[1, 0], result.TransformMatrix[1, 1], result.TransformMatrix[1, 2]);
    }

    private RoiRegion? _selectedRegion;
    private CalibrationPointItem? _selectedPoint;
    private BitmapSource? _previewImage;
}

/// <summary>
/// One row of the point table. Every property raises change notification, so edits in the grid and
/// the Error values written by Validate show up at once.
/// </summary>
public sealed class CalibrationPointItem : ObservableObject
{
    private int _index;
    private double _pixelX;
    private double _pixelY;
    private double _worldX;
    private double _worldY;
    private double _error;
    public int Index { get => _index; set => SetProperty(ref _index, value); }
    public double PixelX { get => _pixelX; set => SetProperty(ref _pixelX, value); }
    public double PixelY { get => _pixelY; set => SetProperty(ref _pixelY, value); }
    public double WorldX { get => _worldX; set => SetProperty(ref _worldX, value); }
    public double WorldY { get => _worldY; set => SetProperty(ref _worldY, value); }
    public double Error { get => _error; set => SetProperty(ref _error, value); }
}
