// Stand-in for the host's ROI and overlay types of SDM.UI.Controls.
using System.Windows.Media;

namespace SDM.UI.Controls;

public enum RoiShape
{
    Point,
    Rectangle
}

public enum RoiToolMode
{
    None,
    Point,
    Rectangle
}

public enum ImageFitMode
{
    Fit,
    FitWidth,
    Original
}

/// <summary>A region drawn on an image viewer, in image pixel coordinates.</summary>
public sealed class RoiRegion
{
    public RoiShape Shape { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Label { get; set; } = string.Empty;
}

public sealed class RoiRegionChangedEventArgs(RoiRegion region) : EventArgs
{
    public RoiRegion Region { get; } = region;
}

public enum VisionOverlayKind
{
    Rectangle
}

/// <summary>A graphic drawn over an image viewer, in image pixel coordinates.</summary>
public sealed class VisionOverlay
{
    public VisionOverlayKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Brush Stroke { get; set; } = Brushes.Lime;
    public double StrokeThickness { get; set; } = 1;
    public string Text { get; set; } = string.Empty;
}
