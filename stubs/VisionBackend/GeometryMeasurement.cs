// Stand-in for the backend's IGeometryMeasurement: point distance and least-squares line fit.
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.GeometryMeasurement;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class GeometryMeasurement : IGeometryMeasurement
{
    public DistanceResult MeasureDistance(VisionPoint start, VisionPoint end) => new()
    {
        StartX = start.X,
        StartY = start.Y,
        EndX = end.X,
        EndY = end.Y,
        Distance = new VisionLine(start, end).Length
    };

    public LineResult FitLine(IReadOnlyList<VisionPoint> points)
        => LineFitting.FitLine(points.Select(point => point.X).ToArray(), points.Select(point => point.Y).ToArray())
           ?? throw new InvalidOperationException("点集不足以拟合直线。");
}
