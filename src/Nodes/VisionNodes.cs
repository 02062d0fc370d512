/*
 * Geometry helpers for vision flow nodes: checking that an image variable holds usable pixels,
 * resolving points, lines and point lists from flow-context variables, building ROI regions and
 * overlay graphics, and line math such as projection, intersection, parallelism and angles.
 * Resolve methods accept several result types and convert them to plain points or lines. Point
 * lists come either from a variable or from text whose ${name} placeholders are filled from
 * context variables before parsing. Region builders set Shape, Bounds and Points in a fixed corner
 * order that CreateOverlay reads back. Line operations reject degenerate lines through
 * ValidateLine. VisionMeasurementResult is a mutable holder for one measurement outcome.
 */
using Plugin.FlowNodes.Vision.Services;
using System.Diagnostics.CodeAnalysis;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Vision.Models;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Linq;

namespace Plugin.FlowNodes.Vision.Nodes;

internal static class VisionGeometryNodeHelpers
{
    /// <summary>
    /// Absolute tolerance shared by the degenerate-line check, the intersection determinant and the
    /// cross-product parallel test, so it is in coordinate units and is not scaled by line length.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Returns null when the image is usable, otherwise a message for one of three cases: no
    /// variable chosen, a value that is missing or not a CapturedImage, or an image without pixel
    /// data.
    /// </summary>
    public static string? ValidateCapturedImage(IFlowContext context, ResourceValue imageVariable)
    {
        if (imageVariable.IsEmpty)
        {
            return "未指定输入图像变量";
        }
        var image = context.GetVariable<CapturedImage>(imageVariable.Path);
        if (image is null)
        {
            return $"输入图像 {imageVariable.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。";
        }
        return image.HasData ? null : $"输入图像 {imageVariable.ResolveNameOrDisplay(context)} 没有可用像素数据";
    }

    /// <summary>
    /// An empty reference returns the fallback unchanged; otherwise a match result yields its
    /// position, a circle its center and a line its midpoint, and any other value, null included,
    /// throws.
    /// </summary>
    public static VisionPoint ResolvePoint(IFlowContext context, ResourceValue pointVariable, VisionPoint fallback)
    {
        if (pointVariable.IsEmpty)
        {
            return fallback;
        }

        var value = context.GetVariable<object>(pointVariable.Path);
        return value switch
        {
            VisionPoint point => point,
            MatchResult result => new VisionPoint(result.X, result.Y),
            CircleResult result => new VisionPoint(result.CenterX, result.CenterY),
            LineResult result => new VisionPoint(result.MidX, result.MidY),
            _ => throw new InvalidOperationException($"变量 {pointVariable.ResolveNameOrDisplay(context)} 不是可用的点，检测未执行。"),
        };
    }

    /// <summary>
    /// The fallback is validated too, so a zero-length default line throws just like a zero-length
    /// variable value.
    /// </summary>
    public static VisionLine ResolveLine(IFlowContext context, ResourceValue lineVariable, VisionLine fallback)
    {
        if (lineVariable.IsEmpty)
        {
            ValidateLine(fallback);
            return fallback;
        }

        var value = context.GetVariable<object>(lineVariable.Path);
        var line = value switch
        {
            VisionLine direct => direct,
            LineResult result => new VisionLine(new VisionPoint(result.StartX, result.StartY), new VisionPoint(result.EndX, result.EndY)),
            DistanceResult result => new VisionLine(new VisionPoint(result.StartX, result.StartY), new VisionPoint(result.EndX, result.EndY)),
            _ => throw new InvalidOperationException($"变量 {lineVariable.ResolveNameOrDisplay(context)} 不是可用的直线，检测未执行。"),
        };
        ValidateLine(line);
        return line;
    }

    /// <summary>
    /// The variable wins only if it yields at least one point; an unknown type or an empty list
    /// falls through to the text. For example, an empty variable and text "10,20;30,40" give two
    /// points, and empty text gives an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<VisionPoint> ResolvePoints(IFlowContext context, ResourceValue pointsVariable, string pointsText, string textName)
    {
        if (!pointsVariable.IsEmpty)
        {
            var value = context.GetVariable<object>(pointsVariable.Path);
            var points = value switch
            {
                IReadOnlyList<VisionPoint> direct => direct,
                IEnumerable<VisionPoint> enumerable => enumerable.ToList(),
                VisionRegion region => region.Points,
                VisionOverlayGraphic overlay => overlay.Points,
                _ => Array.Empty<VisionPoint>(),
            };
            if (points.Count > 0)
            {
                return points;
            }
        }

        return ParsePoints(ResolveVariables(pointsText, context), textName);
    }

    public static VisionRegion CreateRectangleRegion(VisionPoint center, double width, double height)
    {
        // Negative sizes clamp to zero. Example: center (10,10), width 4, height 2 gives bounds
        // (8,9,4,2) and corners min-min, max-min, max-max, min-max.
        var halfWidth = Math.Max(0, width) / 2;
        var halfHeight = Math.Max(0, height) / 2;
        return new VisionRegion
        {
            Shape = VisionRegionShape.Rectangle,
            Bounds = new VisionRect(center.X - halfWidth, center.Y - halfHeight, halfWidth * 2, halfHeight * 2),
            Points = [
            new VisionPoint(center.X - halfWidth, center.Y - halfHeight),
            new VisionPoint(center.X + halfWidth, center.Y - halfHeight),
            new VisionPoint(center.X + halfWidth, center.Y + halfHeight),
            new VisionPoint(center.X - halfWidth, center.Y + halfHeight),
        ],
        };
    }

    /// <summary>
    /// Corners follow the same order as the axis-aligned rectangle, rotated about the center;
    /// Bounds is the axis-aligned box around the rotated corners, so a 2x2 square at 45 degrees
    /// gets a box about 2.83 wide.
    /// </summary>
    public static VisionRegion CreateRotatedRectRegion(VisionPoint center, double width, double height, double angleInDegrees)
    {
        var halfWidth = Math.Max(0, width) / 2;
        var halfHeight = Math.Max(0, height) / 2;
        var points = new[]
        {
            RotateOffset(center, -halfWidth, -halfHeight, angleInDegrees),
            RotateOffset(center, halfWidth, -halfHeight, angleInDegrees),
            RotateOffset(center, halfWidth, halfHeight, angleInDegrees),
            RotateOffset(center, -halfWidth, halfHeight, angleInDegrees),
        };
        return new VisionRegion
        {
            Shape = VisionRegionShape.RotatedRect,
            Bounds = BoundsFromPoints(points),
            AngleInDegrees = angleInDegrees,
            Points = points,
        };
    }

    /// <summary>
    /// Takes only the existing Bounds and drops any angle, so a rotated rectangle becomes its
    /// enclosing box.
    /// </summary>
    public static VisionRegion CreateAxisAlignedRegion(VisionRegion region)
    {
        var bounds = region.Bounds;
        return new VisionRegion
        {
            Shape = VisionRegionShape.Rectangle,
            Bounds = bounds,
            Points = [new VisionPoint(bounds.X, bounds.Y), new VisionPoint(bounds.X + bounds.Width, bounds.Y), new VisionPoint(bounds.X + bounds.Width, bounds.Y + bounds.Height), new VisionPoint(bounds.X, bounds.Y + bounds.Height)],
        };
    }

    public static VisionLine ToVisionLine(LineResult line)
    {
        return new VisionLine(new VisionPoint(line.StartX, line.StartY), new VisionPoint(line.EndX, line.EndY));
    }

    /// <summary>
    /// Only the center goes into Points; the radius is recoverable as Bounds.Width / 2, which
    /// CreateOverlay relies on.
    /// </summary>
    public static VisionRegion CreateCircleRegion(VisionPoint center, double radius)
    {
        var safeRadius = Math.Max(0, radius);
        return new VisionRegion
        {
            Shape = VisionRegionShape.Circle,
            Bounds = new VisionRect(center.X - safeRadius, center.Y - safeRadius, safeRadius * 2, safeRadius * 2),
            Points = [center],
        };
    }

    /// <summary>
    /// The list is stored as given, and its bounds come from its extreme coordinates.
    /// </summary>
    public static VisionRegion CreatePolygonRegion(IReadOnlyList<VisionPoint> points)
    {
        if (points.Count < 3)
        {
            throw new InvalidOperationException("多边形 ROI 至少需要 3 个点。");
        }
        return new VisionRegion
        {
            Shape = VisionRegionShape.Polygon,
            Bounds = BoundsFromPoints(points),
            Points = points,
        };
    }

    /// <summary>
    /// Shapes other than circle, rotated rectangle and polygon map to a rectangle overlay. The
    /// rotated-rectangle width and height are read back as the distances from corner 0 to 1 and
    /// from 1 to 2, matching the corner order of CreateRotatedRectRegion, so such a region needs at
    /// least three points.
    /// </summary>
    public static VisionOverlayGraphic CreateOverlay(VisionRegion region)
    {
        return new VisionOverlayGraphic
        {
            Type = region.Shape switch
            {
                VisionRegionShape.Circle => VisionOverlayGraphicType.Circle,
                VisionRegionShape.RotatedRect => VisionOverlayGraphicType.RotatedRect,
                VisionRegionShape.Polygon => VisionOverlayGraphicType.Polygon,
                _ => VisionOverlayGraphicType.Rectangle,
            },
            Bounds = region.Bounds,
            Circle = region.Shape == VisionRegionShape.Circle ? new VisionCircle(region.Bounds.Center, region.Bounds.Width / 2) : default,
            RotatedRect = region.Shape == VisionRegionShape.RotatedRect ? new VisionRotatedRect(region.Bounds.Center, Distance(region.Points[0], region.Points[1]), Distance(region.Points[1], region.Points[2]), region.AngleInDegrees) : default,
            Points = region.Points,
        };
    }

    public static VisionOverlayGraphic CreateLineOverlay(VisionLine line)
    {
        return new VisionOverlayGraphic
        {
            Type = VisionOverlayGraphicType.Line,
            Position = line.Start,
            EndPosition = line.End,
        };
    }

    public static VisionOverlayGraphic CreateCircleOverlay(VisionCircle circle)
    {
        return new VisionOverlayGraphic
        {
            Type = VisionOverlayGraphicType.Circle,
            Circle = circle,
            Bounds = new VisionRect(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius, circle.Radius * 2, circle.Radius * 2),
        };
    }

    /// <summary>
    /// Projects onto the infinite line, since the factor is not clamped to 0..1. Example: line
    /// (0,0)-(10,0) and point (15,3) give factor 1.5 and result (15,0). ValidateLine keeps
    /// lengthSquared from being zero.
    /// </summary>
    public static VisionPoint ProjectPointToLine(VisionPoint point, VisionLine line)
    {
        ValidateLine(line);
        var dx = line.End.X - line.Start.X;
        var dy = line.End.Y - line.Start.Y;
        var lengthSquared = dx * dx + dy * dy;
        var factor = ((point.X - line.Start.X) * dx + (point.Y - line.Start.Y) * dy) / lengthSquared;
        return new VisionPoint(line.Start.X + factor * dx, line.Start.Y + factor * dy);
    }

    /// <summary>
    /// Perpendicular distance to the infinite line; the point (15,3) against (0,0)-(10,0) gives 3.
    /// </summary>
    public static double PointToLineDistance(VisionPoint point, VisionLine line)
    {
        return Distance(point, ProjectPointToLine(point, line));
    }

    public static double Distance(VisionPoint point1, VisionPoint point2)
    {
        var dx = point2.X - point1.X;
        var dy = point2.Y - point1.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Intersects the infinite lines by the determinant formula, so the point may lie outside both
    /// segments. Example: (0,0)-(2,2) and (0,2)-(2,0) give denominator -8 and intersection (1,1).
    /// Parallel or collinear lines return false with a NaN point.
    /// </summary>
    public static bool TryIntersect(VisionLine line1, VisionLine line2, out VisionPoint intersection)
    {
        ValidateLine(line1);
        ValidateLine(line2);
        var x1 = line1.Start.X;
        var y1 = line1.Start.Y;
        var x2 = line1.End.X;
        var y2 = line1.End.Y;
        var x3 = line2.Start.X;
        var y3 = line2.Start.Y;
        var x4 = line2.End.X;
        var y4 = line2.End.Y;
        var denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(denominator) < Epsilon)
        {
            intersection = new VisionPoint(double.NaN, double.NaN);
            return false;
        }

        var x = ((x1 * y2 - y1 * x2) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / denominator;
        var y = ((x1 * y2 - y1 * x2) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / denominator;
        intersection = new VisionPoint(x, y);
        return true;
    }

    /// <summary>
    /// Compares direction vectors by their cross product without ValidateLine, so a zero-length
    /// line counts as parallel to any line.
    /// </summary>
    public static bool AreParallel(VisionLine line1, VisionLine line2)
    {
        var dx1 = line1.End.X - line1.Start.X;
        var dy1 = line1.End.Y - line1.Start.Y;
        var dx2 = line2.End.X - line2.Start.X;
        var dy2 = line2.End.Y - line2.Start.Y;
        return Math.Abs(dx1 * dy2 - dy1 * dx2) < Epsilon;
    }

    /// <summary>
    /// Folds the difference of the two line angles into 0..90. Example: 170 and 10 give 160,
    /// reported as 20; a difference of exactly 180 stays 180 and becomes 0.
    /// </summary>
    public static double AngleBetweenLines(VisionLine line1, VisionLine line2)
    {
        var delta = Math.Abs(line1.AngleInDegrees - line2.AngleInDegrees);
        while (delta > 180)
        {
            delta -= 180;
        }
        return delta > 90 ? 180 - delta : delta;
    }

    /// <summary>
    /// Rotates about the center by the standard rotation matrix, positive angles turning from +X
    /// toward +Y.
    /// </summary>
    public static VisionPoint RotatePoint(VisionPoint point, VisionPoint center, double angleInDegrees)
    {
        var radians = angleInDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new VisionPoint(cos * dx - sin * dy + center.X, sin * dx + cos * dy + center.Y);
    }

    /// <summary>
    /// Builds a line of the given length centered on the point; a length of zero or less gives
    /// coincident endpoints that ValidateLine would reject later.
    /// </summary>
    public static VisionLine LineFromCenter(VisionPoint center, double length, double angleInDegrees)
    {
        var halfLength = Math.Max(0, length) / 2;
        var radians = angleInDegrees * Math.PI / 180;
        var dx = Math.Cos(radians) * halfLength;
        var dy = Math.Sin(radians) * halfLength;
        return new VisionLine(
            new VisionPoint(center.X - dx, center.Y - dy),
            new VisionPoint(center.X + dx, center.Y + dy));
    }

    /// <summary>
    /// Rows are split on semicolons, line breaks or bars, and each row must be exactly "x,y".
    /// Because values split on commas, a decimal comma breaks a row into extra fields and throws.
    /// Any bad row throws FormatException naming the source and row.
    /// </summary>
    private static IReadOnlyList<VisionPoint> ParsePoints(string? text, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<VisionPoint>();
        }
        var rows = text.Split([';', '\r', '\n', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var points = new List<VisionPoint>();
        foreach (var row in rows)
        {
            var values = row.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (values.Length != 2 || !TryParseDouble(values[0], out var x) || !TryParseDouble(values[1], out var y))
            {
                throw new FormatException($"{name} 点位格式错误：{row}");
            }
            points.Add(new VisionPoint(x, y));
        }
        return points;
    }

    /// <summary>
    /// Plain ordinal replacement of each ${key} with the value's text (null becomes empty), done in
    /// one pass over the variables in enumeration order.
    /// </summary>
    private static string? ResolveVariables(string? text, IFlowContext context)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        foreach (var kv in context.Variables)
        {
            text = text.Replace("${" + kv.Key + "}", kv.Value?.ToString() ?? string.Empty, StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Invariant culture is tried first so "1.5" always parses; the current culture is only a
    /// fallback.
    /// </summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// LINQ Min and Max throw on an empty list, so callers must pass at least one point; the region
    /// builders pass four or at least three.
    /// </summary>
    private static VisionRect BoundsFromPoints(IReadOnlyList<VisionPoint> points)
    {
        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        return new VisionRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Rotates the offset from the center, then adds it to the center, so corners keep their order
    /// relative to the shape.
    /// </summary>
    private static VisionPoint RotateOffset(VisionPoint center, double offsetX, double offsetY, double angleInDegrees)
    {
        var radians = angleInDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new VisionPoint(center.X + offsetX * cos - offsetY * sin, center.Y + offsetX * sin + offsetY * cos);
    }

    /// <summary>
    /// Endpoints closer than Epsilon count as coincident and throw, which protects every division
    /// by line length.
    /// </summary>
    private static void ValidateLine(VisionLine line)
    {
        if (Distance(line.Start, line.End) < Epsilon)
        {
            throw new InvalidOperationException("直线起点和终点不能重合。");
        }
    }
}

/// <summary>
/// Mutable measurement outcome; the text properties default to empty and each geometry property
/// stays null unless set.
/// </summary>
public sealed class VisionMeasurementResult
{
    public bool Success { get; set; }
    public string TargetType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public VisionRegion? SearchRegion { get; set; }
    public VisionLine? Line { get; set; }
    public VisionCircle? Circle { get; set; }
    public VisionRotatedRect? RotatedRect { get; set; }
}
