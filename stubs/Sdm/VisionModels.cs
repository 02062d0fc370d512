// Stand-in for the host SDK's SDM.Vision.Models.
namespace SDM.Vision.Models;

public enum VisionImagePixelFormat
{
    Unknown,
    Gray8,
    Rgb24,
    Bgr24,
    Rgba32,
    Bgra32
}

public enum VisionImageFileFormat
{
    Unknown,
    Bmp,
    Jpg,
    Png,
    Tiff
}

/// <summary>Pixel data with tightly packed rows of Width * Channels bytes.</summary>
public sealed class CapturedImage : IDisposable
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Channels { get; set; }
    public int BitsPerPixel { get; set; }
    public VisionImagePixelFormat PixelFormat { get; set; }
    public byte[] Data { get; set; } = [];
    public string? SourcePath { get; set; }
    public DateTime Timestamp { get; set; }
    public string? CameraId { get; set; }
    public long FrameNumber { get; set; }
    public Dictionary<string, object?> Metadata { get; } = new();
    public bool HasData => Width > 0 && Height > 0 && Data.Length >= Width * Height * Math.Max(1, Channels);

    public void Dispose() => Data = [];

    public override string ToString() => $"{Width}x{Height} {PixelFormat}";
}

public readonly record struct VisionPoint(double X, double Y);

public readonly record struct VisionLine(VisionPoint Start, VisionPoint End)
{
    public double Length => Math.Sqrt(Math.Pow(End.X - Start.X, 2) + Math.Pow(End.Y - Start.Y, 2));
    public double AngleInDegrees => Math.Atan2(End.Y - Start.Y, End.X - Start.X) * 180d / Math.PI;
    public VisionPoint Center => new((Start.X + End.X) / 2d, (Start.Y + End.Y) / 2d);
}

public readonly record struct VisionRect(double X, double Y, double Width, double Height)
{
    public VisionPoint Center => new(X + Width / 2d, Y + Height / 2d);
}

public readonly record struct VisionCircle(VisionPoint Center, double Radius);

public readonly record struct VisionRotatedRect(VisionPoint Center, double Width, double Height, double AngleInDegrees);

public enum VisionRegionShape
{
    Rectangle,
    RotatedRect,
    Circle,
    Polygon
}

public sealed class VisionRegion
{
    public VisionRegionShape Shape { get; set; }
    public VisionRect Bounds { get; set; }
    public double AngleInDegrees { get; set; }
    public IReadOnlyList<VisionPoint> Points { get; set; } = [];
}

public enum VisionOverlayGraphicType
{
    Point,
    Crosshair,
    Line,
    Rectangle,
    RotatedRect,
    Circle,
    Polygon,
    Text
}

public sealed class VisionOverlayStyle
{
    public string StrokeColor { get; set; } = "Green";
    public double StrokeThickness { get; set; } = 1;
    public double FontSize { get; set; } = 14;
}

public sealed class VisionOverlayGraphic
{
    public VisionOverlayGraphicType Type { get; set; }
    public string? Layer { get; set; }
    public VisionPoint Position { get; set; }
    public VisionPoint EndPosition { get; set; }
    public VisionRect Bounds { get; set; }
    public VisionCircle Circle { get; set; }
    public VisionRotatedRect RotatedRect { get; set; }
    public IReadOnlyList<VisionPoint> Points { get; set; } = [];
    public string? Text { get; set; }
    public VisionOverlayStyle? Style { get; set; }
    public Dictionary<string, object?>? Metadata { get; set; }

    public override string ToString() => $"{Type} {Bounds}";
}

public sealed class VisionDisplayFrame
{
    public string WindowName { get; set; } = string.Empty;
    public CapturedImage Image { get; set; } = new();
    public bool FitToWindow { get; set; }
    public IReadOnlyList<VisionOverlayGraphic> Overlays { get; set; } = [];
    public Dictionary<string, object?> Metadata { get; set; } = new();

    public override string ToString() => $"{WindowName}: {Image}, {Overlays.Count} overlays";
}

/// <summary>What a display step shows, as later steps read it.</summary>
public sealed class VisionResult
{
    public string WindowName { get; init; } = string.Empty;
    public CapturedImage? Image { get; init; }
    public IReadOnlyList<VisionOverlayGraphic> Overlays { get; init; } = [];

    public static VisionResult FromDisplayFrame(VisionDisplayFrame frame)
        => new() { WindowName = frame.WindowName, Image = frame.Image, Overlays = frame.Overlays };

    public override string ToString() => $"{WindowName}: {Image}, {Overlays.Count} overlays";
}

public sealed record MatchResult(double X, double Y, double Score, double Angle = 0, double Scale = 1);

public sealed class MultiMatchResult
{
    public IReadOnlyList<MatchResult> Matches { get; init; } = [];
    public int Count => Matches.Count;
    public bool Success => Matches.Count > 0;

    public override string ToString() => $"{Count} matches";
}

public sealed class TemplateCreateOptions
{
    public bool AllowRotation { get; set; }
    public bool AllowScale { get; set; }
    public Dictionary<string, object?> Parameters { get; set; } = new();
}

public sealed class TemplateMatchOptions
{
    public double MinScore { get; set; } = 0.5;
    public int MaxCount { get; set; } = 1;
    public Dictionary<string, object?> Parameters { get; set; } = new();
}

public sealed record LineResult
{
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double MidX => (StartX + EndX) / 2d;
    public double MidY => (StartY + EndY) / 2d;
    /// <summary>Direction from start to end, in radians.</summary>
    public double Angle { get; init; }
    public double Length { get; init; }
    /// <summary>RMS distance of the points from the line.</summary>
    public double Error { get; init; }
    public int PointCount { get; init; }
}

public sealed record CircleResult
{
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public double Radius { get; init; }
    /// <summary>RMS distance of the points from the circle.</summary>
    public double Error { get; init; }
    public int PointCount { get; init; }
}

public sealed record DistanceResult
{
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double Distance { get; init; }
}

public enum VisionEdgeSearchDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop,
    Horizontal,
    Vertical
}

public enum VisionEdgePolarity
{
    Rising,
    Falling,
    Both,
    MaxGradient
}

public sealed record FindEdgeOptions
{
    public VisionEdgeSearchDirection Direction { get; init; }
    public VisionEdgePolarity Polarity { get; init; }
    public int Threshold { get; init; } = 30;
    public VisionRegion? SearchRegion { get; init; }
}

public sealed record FindEdgeResult
{
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
    public VisionPoint EdgePoint { get; init; }
    public double Strength { get; init; }
    public IReadOnlyList<VisionPoint> EdgePoints { get; init; } = [];
}

public sealed record FindCircleOptions
{
    public double MinRadiusInPixels { get; init; }
    public double MaxRadiusInPixels { get; init; }
    public int EdgeThreshold { get; init; } = 30;
    public VisionRegion? SearchRegion { get; init; }
}

public sealed record FindCircleResult
{
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
    public VisionCircle Circle { get; init; }
    /// <summary>Share of the cast rays that hit an edge.</summary>
    public double Score { get; init; }
}

public sealed class BarcodeReadOptions
{
    /// <summary>Barcode type names to look for; empty means all.</summary>
    public IReadOnlyList<string> BarcodeTypes { get; set; } = [];
}

public sealed record BarcodeResult(string Content, string BarcodeType);

public sealed class BarcodeReadResult
{
    public IReadOnlyList<BarcodeResult> Barcodes { get; init; } = [];
    public int Count => Barcodes.Count;

    public override string ToString() => $"{Count} barcodes";
}

public sealed class CalibrationPointPair
{
    public VisionPoint PixelPoint { get; set; }
    public VisionPoint WorldPoint { get; set; }
}

/// <summary>Affine pixel-to-world map: world = M * (x, y, 1), M a 3x3 matrix whose last row is 0, 0, 1.</summary>
public sealed class NPointCalibrationResult
{
    public bool Success { get; set; }
    public double[,] TransformMatrix { get; set; } = new double[3, 3];
    /// <summary>RMS distance between the mapped pixel points and their world points.</summary>
    public double Error { get; set; }
    public double ScaleX { get; set; }
    public double ScaleY { get; set; }
    /// <summary>Rotation in radians.</summary>
    public double Rotation { get; set; }

    private double Determinant => TransformMatrix[0, 0] * TransformMatrix[1, 1] - TransformMatrix[0, 1] * TransformMatrix[1, 0];

    public VisionPoint PixelToWorld(VisionPoint pixel)
    {
        var m = TransformMatrix;
        return new VisionPoint(
            m[0, 0] * pixel.X + m[0, 1] * pixel.Y + m[0, 2],
            m[1, 0] * pixel.X + m[1, 1] * pixel.Y + m[1, 2]);
    }

    public VisionPoint WorldToPixel(VisionPoint world)
    {
        Validate();
        var m = TransformMatrix;
        var dx = world.X - m[0, 2];
        var dy = world.Y - m[1, 2];
        return new VisionPoint(
            (m[1, 1] * dx - m[0, 1] * dy) / Determinant,
            (m[0, 0] * dy - m[1, 0] * dx) / Determinant);
    }

    public void Validate()
    {
        if (!Success || TransformMatrix is null)
            throw new InvalidOperationException("标定结果无效。");
        if (!(Math.Abs(Determinant) > 1e-12))
            throw new InvalidOperationException("标定矩阵奇异，无法转换。");
    }

    public override string ToString() => Success ? $"Error={Error:F6}, Scale=({ScaleX:F6}, {ScaleY:F6}), Rotation={Rotation:F6} rad" : "标定失败";
}

public sealed class VisionCalibrationInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CameraKey { get; set; } = string.Empty;
    public string CalibrationType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ResultPath { get; set; } = string.Empty;
    public string TemplateDirectory { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class VisionCalibrationRecord
{
    public VisionCalibrationInfo Info { get; set; } = new();
    public NPointCalibrationResult? NPointResult { get; set; }
}

public sealed class VisionTemplateInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string TemplatePath { get; set; } = string.Empty;
    public string CameraKey { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record CoordinateTransformResult
{
    public VisionPoint SourcePoint { get; init; }
    public VisionPoint TargetPoint { get; init; }
    public string Direction { get; init; } = string.Empty;
    public bool Success { get; init; }
}

public sealed record OffsetCalculationResult
{
    public double DeltaX { get; init; }
    public double DeltaY { get; init; }
    public double DeltaAngleInDegrees { get; init; }
    public double Distance { get; init; }
    public VisionPoint CurrentPoint { get; init; }
    public VisionPoint TargetPoint { get; init; }
    public bool Success { get; init; }
}
