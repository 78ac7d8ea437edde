using LearningUtils.Core.Artifacts;

namespace LearningUtils.Controls.Infographic.Charts;

/// <summary>A chart section reduced to what the renderers draw.</summary>
public class ChartData
{
    /// <summary>bar, line, area or pie; anything else is drawn as bar.</summary>
    public string ChartType { get; private init; } = "bar";
    public string? Heading { get; private init; }
    public string? XAxisLabel { get; private init; }
    public string? YAxisLabel { get; private init; }
    /// <summary>Series with at least one point.</summary>
    public IReadOnlyList<InfographicSeries> Series { get; private init; } = [];
    /// <summary>Every x value of every series, in first-seen order.</summary>
    public IReadOnlyList<string> Categories { get; private init; } = [];

    public static ChartData From(InfographicSection section)
    {
        var type = (section.ChartType ?? "").Trim().ToLowerInvariant();
        var series = (section.Series ?? []).Where(s => s.Points is { Count: > 0 }).ToList();
        return new ChartData
        {
            ChartType = type is "line" or "area" or "pie" ? type : "bar",
            Heading = section.Heading,
            XAxisLabel = section.XAxisLabel,
            YAxisLabel = section.YAxisLabel,
            Series = series,
            Categories = series.SelectMany(s => s.Points).Select(p => p.X ?? "").Distinct().ToList(),
        };
    }

    /// <summary>The series' y at <paramref name="x"/>, or null when it has no such point.</summary>
    public static double? ValueAt(InfographicSeries series, string x) =>
        series.Points.FirstOrDefault(p => (p.X ?? "") == x)?.Y;
}
