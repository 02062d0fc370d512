// Stand-in for the backend's ITemplateMatcher: zero-mean normalised cross-correlation at every position.
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class TemplateMatcher : ITemplateMatcher
{
    public Task<TemplateModel> CreateTemplateAsync(CapturedImage templateImage, TemplateCreateOptions options, CancellationToken cancellationToken = default)
    {
        if (!templateImage.HasData) throw new ArgumentException("模板图像没有有效像素数据。", nameof(templateImage));
        return Task.FromResult<TemplateModel>(new CorrelationTemplate(ImagePreprocessor.ToGray8(templateImage)));
    }
}

internal sealed class CorrelationTemplate : TemplateModel
{
    private readonly int _width;
    private readonly int _height;
    private readonly double[] _centered;
    private readonly double _norm;

    public CorrelationTemplate(CapturedImage template)
    {
        _width = template.Width;
        _height = template.Height;
        var mean = template.Data.Average(value => (double)value);
        _centered = template.Data.Select(value => value - mean).ToArray();
        _norm = Math.Sqrt(_centered.Sum(value => value * value));
    }

    /// <summary>Local maxima at or above MinScore, overlapping hits suppressed, best first; X/Y is the hit's top-left.</summary>
    public override Task<MultiMatchResult> MatchAsync(CapturedImage searchImage, TemplateMatchOptions options, CancellationToken cancellationToken = default)
    {
        var image = ImagePreprocessor.ToGray8(searchImage);
        int columns = image.Width - _width + 1, rows = image.Height - _height + 1;
        if (columns <= 0 || rows <= 0 || _norm == 0) return Task.FromResult(new MultiMatchResult());

        var scores = new double[columns * rows];
        var count = _width * _height;
        for (var y = 0; y < rows; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < columns; x++)
            {
                double cross = 0, sum = 0, squares = 0;
                for (var j = 0; j < _height; j++)
                {
                    var offset = (y + j) * image.Width + x;
                    for (var i = 0; i < _width; i++)
                    {
                        double value = image.Data[offset + i];
                        cross += _centered[j * _width + i] * value;
                        sum += value;
                        squares += value * value;
                    }
                }

                var variance = squares - sum * sum / count;
                scores[y * columns + x] = variance > 1e-9 ? cross / (Math.Sqrt(variance) * _norm) : 0;
            }
        }

        var candidates = new List<MatchResult>();
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
            {
                var score = scores[y * columns + x];
                if (score >= options.MinScore && IsLocalMaximum(scores, columns, rows, x, y))
                    candidates.Add(new MatchResult(x, y, score));
            }

        var matches = new List<MatchResult>();
        foreach (var candidate in candidates.OrderByDescending(match => match.Score))
        {
            if (matches.Count >= Math.Max(1, options.MaxCount)) break;
            if (matches.All(match => Math.Abs(match.X - candidate.X) >= _width || Math.Abs(match.Y - candidate.Y) >= _height))
                matches.Add(candidate);
        }

        return Task.FromResult(new MultiMatchResult { Matches = matches });
    }

    private static bool IsLocalMaximum(double[] scores, int columns, int rows, int x, int y)
    {
        var score = scores[y * columns + x];
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                int nx = x + dx, ny = y + dy;
                if ((dx != 0 || dy != 0) && nx >= 0 && ny >= 0 && nx < columns && ny < rows && scores[ny * columns + nx] > score)
                    return false;
            }

        return true;
    }
}
