using LearningUtils.Core.Models;

namespace LearningUtils.Core.Retrieval;

/// <summary>
/// Pure retrieval scoring math. Callers hand in already-fetched data; nothing here touches
/// storage or other services.
/// </summary>
public static class RetrievalMath
{
    public const double CosineWeight = 0.6;
    public const double Bm25Weight = 0.4;
    public const double TableBoost = 0.35;
    public const double NumberBoost = 0.15;

    /// <summary>Minimum fraction of numeric characters (<see cref="char.IsDigit"/>) for a
    /// chunk to count as "number-dense" and earn <see cref="NumberBoost"/> on a
    /// results/metrics question.</summary>
    public const double NumberDenseThreshold = 0.06;

    /// <summary>
    /// Min–max normalize a higher-is-better score series: maps the series' own min to 0 and
    /// max to 1. An empty series, or one where every value is identical (zero range),
    /// normalizes to all zeroes — never NaN.
    /// </summary>
    public static double[] MinMaxNormalize(IReadOnlyList<double> values)
    {
        // A fresh array defaults to zeroes, which is exactly the result for an empty or flat
        // series.
        var normalized = new double[values.Count];
        if (values.Count == 0)
        {
            return normalized;
        }

        var min = values[0];
        var max = values[0];
        foreach (var value in values)
        {
            if (value < min)
            {
                min = value;
            }

            if (value > max)
            {
                max = value;
            }
        }

        // Example: [2, 4, 6] has range 4 and maps to [0, 0.5, 1]; [3, 3] has range 0 and stays [0,
        // 0].
        var range = max - min;
        if (range <= 0)
        {
            return normalized;
        }

        for (var i = 0; i < values.Count; i++)
        {
            normalized[i] = (values[i] - min) / range;
        }

        return normalized;
    }

    /// <summary>Fixed 0.6/0.4 dense+lexical blend — not tuned per query.</summary>
    public static double Blend(double cosineNorm, double bm25Norm)
        => (CosineWeight * cosineNorm) + (Bm25Weight * bm25Norm);

    /// <summary>
    /// Fraction of a chunk/file's text that is <see cref="char.IsDigit"/> — the "is this a
    /// number-dense data region?" signal behind <see cref="ApplyResultsBoost"/>. Returned as a
    /// raw fraction (<c>4/255 ≈ 0.016</c>), not a percentage, so the
    /// <see cref="NumberDenseThreshold"/> constant is directly comparable to the value this
    /// returns.
    /// </summary>
    public static double DigitRatio(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0.0;
        }

        var digits = 0;
        foreach (var ch in text)
        {
            if (char.IsDigit(ch))
            {
                digits++;
            }
        }

        // The denominator counts UTF-16 chars, including spaces and punctuation, so prose dilutes
        // the ratio.
        return (double)digits / text.Length;
    }

    /// <summary>
    /// Heuristic results/metrics-question boost, applied on top of a chunk's blended score
    /// when <paramref name="isResultsQuery"/> is true: a chunk containing <c>"Table:"</c>
    /// gets <see cref="TableBoost"/>, and <see cref="NumberBoost"/> is added when its
    /// <see cref="DigitRatio"/> meets <see cref="NumberDenseThreshold"/>. When
    /// <paramref name="isResultsQuery"/> is false the score is returned unchanged.
    /// </summary>
    public static double ApplyResultsBoost(double blended, string chunkText, bool isResultsQuery)
    {
        if (!isResultsQuery)
        {
            return blended;
        }

        var score = blended;
        // Ordinal and case-sensitive: "table:" or "TABLE:" earns no boost.
        if (chunkText.Contains("Table:", StringComparison.Ordinal))
        {
            score += TableBoost;
        }

        // Example: blended 0.5 plus both boosts gives 1.0; boosted scores can exceed the 0–1 blend
        // range.
        if (DigitRatio(chunkText) >= NumberDenseThreshold)
        {
            score += NumberBoost;
        }

        return score;
    }
}
