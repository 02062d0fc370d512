// Stand-in for the backend's IImageGeometryDetector: edge scans along rows or columns, circles by rays from a centre.
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.GeometryMeasurement;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class ImageGeometryDetector : IImageGeometryDetector
{
    private const int RayCount = 72;

    /// <summary>One edge point per scan line of the search region; EdgePoint is their mean, Strength the mean step.</summary>
    public Task<FindEdgeResult> FindEdgeAsync(CapturedImage image, FindEdgeOptions options, CancellationToken cancellationToken = default)
    {
        var gray = ImagePreprocessor.ToGray8(image);
        var (left, top, right, bottom) = Clip(gray, options.SearchRegion);
        var direction = options.Direction;
        var alongRows = direction is VisionEdgeSearchDirection.LeftToRight or VisionEdgeSearchDirection.RightToLeft or VisionEdgeSearchDirection.Horizontal;
        var backwards = direction is VisionEdgeSearchDirection.RightToLeft or VisionEdgeSearchDirection.BottomToTop;
        var points = new List<VisionPoint>();
        var strengths = new List<double>();
        int lineStart = alongRows ? top : left, lineEnd = alongRows ? bottom : right;
        int scanStart = alongRows ? left : top, scanEnd = alongRows ? right : bottom;
        for (var line = lineStart; line < lineEnd; line++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int At(int position) => alongRows ? gray.Data[line * gray.Width + position] : gray.Data[position * gray.Width + line];
            double? bestPosition = null;
            var bestStep = 0;
            for (var k = 0; k < scanEnd - scanStart - 1; k++)
            {
                var position = backwards ? scanEnd - 1 - k : scanStart + k;
                var next = backwards ? position - 1 : position + 1;
                var step = At(next) - At(position);
                var accepted = options.Polarity switch
                {
                    VisionEdgePolarity.Rising => step >= options.Threshold,
                    VisionEdgePolarity.Falling => -step >= options.Threshold,
                    _ => Math.Abs(step) >= options.Threshold
                };
                if (!accepted || Math.Abs(step) <= Math.Abs(bestStep)) continue;
                bestPosition = (position + next) / 2d;
                bestStep = step;
                if (options.Polarity != VisionEdgePolarity.MaxGradient) break;
            }

            if (bestPosition is not { } found) continue;
            points.Add(alongRows ? new VisionPoint(found, line) : new VisionPoint(line, found));
            strengths.Add(Math.Abs(bestStep));
        }

        return Task.FromResult(points.Count == 0
            ? new FindEdgeResult { Found = false }
            : new FindEdgeResult
            {
                Found = true,
                EdgePoints = points,
                EdgePoint = new VisionPoint(points.Average(point => point.X), points.Average(point => point.Y)),
                Strength = strengths.Average()
            });
    }

    /// <summary>Rays from the region's centre between the radii; the first edge on each ray feeds a circle fit.</summary>
    public Task<FindCircleResult> FindCircleAsync(CapturedImage image, FindCircleOptions options, CancellationToken cancellationToken = default)
    {
        var gray = ImagePreprocessor.ToGray8(image);
        var center = options.SearchRegion?.Bounds.Center ?? new VisionPoint(gray.Width / 2d, gray.Height / 2d);
        var points = new List<VisionPoint>();
        for (var ray = 0; ray < RayCount; ray++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var angle = 2 * Math.PI * ray / RayCount;
            int? previous = null;
            for (var radius = Math.Max(0, options.MinRadiusInPixels); radius <= options.MaxRadiusInPixels; radius += 1)
            {
                var x = (int)Math.Round(center.X + radius * Math.Cos(angle));
                var y = (int)Math.Round(center.Y + radius * Math.Sin(angle));
                if (x < 0 || y < 0 || x >= gray.Width || y >= gray.Height) break;
                int value = gray.Data[y * gray.Width + x];
                if (previous is { } last && Math.Abs(value - last) >= options.EdgeThreshold)
                {
                    var edgeRadius = radius - 0.5;
                    points.Add(new VisionPoint(center.X + edgeRadius * Math.Cos(angle), center.Y + edgeRadius * Math.Sin(angle)));
                    break;
                }

                previous = value;
            }
        }

        var fit = CircleFitting.FitCircle(points.Select(point => point.X).ToArray(), points.Select(point => point.Y).ToArray());
        var found = fit is not null && fit.Radius >= options.MinRadiusInPixels && fit.Radius <= options.MaxRadiusInPixels;
        return Task.FromResult(new FindCircleResult
        {
            Found = found,
            Circle = fit is null ? default : new VisionCircle(new VisionPoint(fit.CenterX, fit.CenterY), fit.Radius),
            Score = points.Count / (double)RayCount,
            Message = found ? string.Empty : $"沿 {RayCount} 条射线找到 {points.Count} 个边缘点，未拟合出半径范围内的圆。"
        });
    }

    private static (int Left, int Top, int Right, int Bottom) Clip(CapturedImage image, VisionRegion? region)
    {
        if (region is null) return (0, 0, image.Width, image.Height);
        var bounds = region.Bounds;
        return (Math.Max(0, (int)Math.Floor(bounds.X)), Math.Max(0, (int)Math.Floor(bounds.Y)),
            Math.Min(image.Width, (int)Math.Ceiling(bounds.X + bounds.Width)), Math.Min(image.Height, (int)Math.Ceiling(bounds.Y + bounds.Height)));
    }
}
