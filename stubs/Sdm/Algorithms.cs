// Stand-in for the host SDK's static algorithms: SDM.Vision.Algorithms.GeometryMeasurement and .Calibration, by least squares.
using SDM.Vision.Models;

namespace SDM.Vision.Algorithms.GeometryMeasurement
{
    public static class LineFitting
    {
        /// <summary>Total least squares line through the points; null for fewer than two distinct points.</summary>
        public static LineResult? FitLine(double[] xs, double[] ys)
        {
            var n = Math.Min(xs.Length, ys.Length);
            if (n < 2) return null;
            double mx = xs.Take(n).Average(), my = ys.Take(n).Average();
            double sxx = 0, sxy = 0, syy = 0;
            for (var i = 0; i < n; i++)
            {
                sxx += (xs[i] - mx) * (xs[i] - mx);
                sxy += (xs[i] - mx) * (ys[i] - my);
                syy += (ys[i] - my) * (ys[i] - my);
            }
            if (sxx + syy < 1e-12) return null;

            var angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double dx = Math.Cos(angle), dy = Math.Sin(angle);
            double min = double.MaxValue, max = double.MinValue, squares = 0;
            for (var i = 0; i < n; i++)
            {
                var along = (xs[i] - mx) * dx + (ys[i] - my) * dy;
                var across = -(xs[i] - mx) * dy + (ys[i] - my) * dx;
                min = Math.Min(min, along);
                max = Math.Max(max, along);
                squares += across * across;
            }
            return new LineResult
            {
                StartX = mx + min * dx,
                StartY = my + min * dy,
                EndX = mx + max * dx,
                EndY = my + max * dy,
                Angle = angle,
                Length = max - min,
                Error = Math.Sqrt(squares / n),
                PointCount = n
            };
        }
    }

    public static class CircleFitting
    {
        /// <summary>Algebraic (Kasa) circle fit; null for fewer than three points or collinear ones.</summary>
        public static CircleResult? FitCircle(double[] xs, double[] ys)
        {
            var n = Math.Min(xs.Length, ys.Length);
            if (n < 3) return null;
            double mx = xs.Take(n).Average(), my = ys.Take(n).Average();
            var a = new double[3, 3];
            var b = new double[3];
            for (var i = 0; i < n; i++)
            {
                double x = xs[i] - mx, y = ys[i] - my, z = x * x + y * y;
                double[] row = [x, y, 1];
                for (var r = 0; r < 3; r++)
                {
                    for (var c = 0; c < 3; c++) a[r, c] += row[r] * row[c];
                    b[r] -= row[r] * z;
                }
            }
            var solution = LeastSquares.Solve3(a, b);
            if (solution is null) return null;
            double cx = -solution[0] / 2, cy = -solution[1] / 2;
            var radiusSquared = cx * cx + cy * cy - solution[2];
            if (!(radiusSquared > 0)) return null;
            var radius = Math.Sqrt(radiusSquared);
            var squares = 0d;
            for (var i = 0; i < n; i++)
            {
                var d = Math.Sqrt(Math.Pow(xs[i] - mx - cx, 2) + Math.Pow(ys[i] - my - cy, 2)) - radius;
                squares += d * d;
            }
            return new CircleResult { CenterX = cx + mx, CenterY = cy + my, Radius = radius, Error = Math.Sqrt(squares / n), PointCount = n };
        }
    }

    internal static class LeastSquares
    {
        /// <summary>Solves a 3x3 system by Cramer's rule; null when it is singular.</summary>
        public static double[]? Solve3(double[,] a, double[] b)
        {
            static double Det(double[,] m) =>
                m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

            var det = Det(a);
            var scale = a.Cast<double>().Max(Math.Abs);
            if (!(Math.Abs(det) > 1e-10 * scale * scale * scale)) return null;
            var result = new double[3];
            for (var c = 0; c < 3; c++)
            {
                var m = (double[,])a.Clone();
                for (var r = 0; r < 3; r++) m[r, c] = b[r];
                result[c] = Det(m) / det;
            }
            return result;
        }
    }
}

namespace SDM.Vision.Algorithms.Calibration
{
    using SDM.Vision.Algorithms.GeometryMeasurement;

    public static class NPointCalibration
    {
        public static NPointCalibrationResult Calibrate4Point(IReadOnlyList<(double X, double Y)> pixelPoints, IReadOnlyList<(double X, double Y)> worldPoints)
            => FitAffine(pixelPoints, worldPoints, 4);

        public static NPointCalibrationResult Calibrate9Point(IReadOnlyList<(double X, double Y)> pixelPoints, IReadOnlyList<(double X, double Y)> worldPoints)
            => FitAffine(pixelPoints, worldPoints, 9);

        /// <summary>Least-squares affine map from pixel to world; fails for too few pairs, unequal counts or a singular fit.</summary>
        private static NPointCalibrationResult FitAffine(IReadOnlyList<(double X, double Y)> pixels, IReadOnlyList<(double X, double Y)> worlds, int minimumPairs)
        {
            var n = pixels.Count;
            if (n < minimumPairs || worlds.Count != n) return new NPointCalibrationResult { Success = false };
            double mx = pixels.Average(p => p.X), my = pixels.Average(p => p.Y);
            var a = new double[3, 3];
            var bx = new double[3];
            var by = new double[3];
            for (var i = 0; i < n; i++)
            {
                double[] row = [pixels[i].X - mx, pixels[i].Y - my, 1];
                for (var r = 0; r < 3; r++)
                {
                    for (var c = 0; c < 3; c++) a[r, c] += row[r] * row[c];
                    bx[r] += row[r] * worlds[i].X;
                    by[r] += row[r] * worlds[i].Y;
                }
            }
            var sx = LeastSquares.Solve3(a, bx);
            var sy = LeastSquares.Solve3(a, by);
            if (sx is null || sy is null) return new NPointCalibrationResult { Success = false };

            var result = new NPointCalibrationResult
            {
                Success = true,
                TransformMatrix = new[,]
                {
                    { sx[0], sx[1], sx[2] - sx[0] * mx - sx[1] * my },
                    { sy[0], sy[1], sy[2] - sy[0] * mx - sy[1] * my },
                    { 0d, 0d, 1d }
                },
                ScaleX = Math.Sqrt(sx[0] * sx[0] + sy[0] * sy[0]),
                ScaleY = Math.Sqrt(sx[1] * sx[1] + sy[1] * sy[1]),
                Rotation = Math.Atan2(sy[0], sx[0])
            };
            var squares = 0d;
            for (var i = 0; i < n; i++)
            {
                var mapped = result.PixelToWorld(new VisionPoint(pixels[i].X, pixels[i].Y));
                squares += Math.Pow(mapped.X - worlds[i].X, 2) + Math.Pow(mapped.Y - worlds[i].Y, 2);
            }
            result.Error = Math.Sqrt(squares / n);
            return result;
        }
    }
}
