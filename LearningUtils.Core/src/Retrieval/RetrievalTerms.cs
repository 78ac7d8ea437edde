/*
 * Decides from phrase lists whether a query is an overview, table or results question. Each Is*
 * predicate passes its list to MatchesAny, which lowercases the query and looks for any list entry
 * as a plain substring.
 */
namespace LearningUtils.Core.Retrieval;

/// <summary>
/// Pure heuristics behind retrieval ranking — phrase lists + classifiers, free of service
/// state. Callers own which pool each list scores against.
/// </summary>
public static class RetrievalTerms
{
    // Substring phrases, not whole-word matches: "overview" also covers "overviewing".
    public static readonly string[] OverviewTerms =
    [
        "overview",
        "summarize the document",
        "summary of the document",
        "what is this about",
        "tl;dr",
        "tldr",
        "tổng quan",
        "tóm tắt tài liệu",
        "tóm tắt",
    ];

    /// <summary>
    /// Entries must be lowercase, because only the query is lowercased before matching.
    /// </summary>
    public static readonly string[] TableTerms =
    [
        "table",
        "confusion matrix",
        "matrix",
        "show me",
        "present",
        "bảng",
        "ma trận",
        "biểu",
    ];

    /// <summary>
    /// "table" and "bảng" appear here and in TableTerms, so one query can satisfy both predicates.
    /// </summary>
    public static readonly string[] ResultsQueryTerms =
    [
        "result", "results", "table", "figure", "accuracy", "precision", "recall", "f1",
        "f-measure", "score", "metric", "confusion matrix", "performance", "evaluation",
        "statistic", "number of", "how many", "kết quả", "bảng", "biểu", "số liệu",
        "độ chính xác", "đánh giá", "hiệu suất", "thống kê", "bao nhiêu", "chỉ số", "ma trận",
    ];

    public static bool IsOverviewQuery(string? query) => MatchesAny(query, OverviewTerms);

    public static bool IsTableQuery(string? query) => MatchesAny(query, TableTerms);

    public static bool IsResultsQuery(string? query) => MatchesAny(query, ResultsQueryTerms);

    /// <summary>
    /// Any term that occurs anywhere in the query gives true. An empty term list gives false.
    /// </summary>
    public static bool MatchesAny(string? query, IEnumerable<string> terms)
    {
        // A null, empty or all-whitespace query matches nothing.
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // Invariant lowercasing means the result does not depend on the current culture.
        var lowered = query.ToLowerInvariant();
        return terms.Any(term => lowered.Contains(term, StringComparison.Ordinal));
    }
}
