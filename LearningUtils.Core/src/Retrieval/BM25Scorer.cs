/*
 * Ranks a fixed set of pre-tokenized documents against a query with BM25. The constructor computes
 * each document's term counts and length, the average length and per-term document frequencies
 * once, and nothing changes them afterwards. Score reads only those tables, and ScoreAll calls
 * Score once per document index.
 */
namespace LearningUtils.Core.Retrieval;

/// <summary>
/// Okapi BM25 over a small in-memory corpus (Lucene-style IDF), K1=1.2, B=0.75.
/// </summary>
public sealed class BM25Scorer
{
    public const double K1 = 1.2;
    public const double B = 0.75;

    private readonly IReadOnlyList<IReadOnlyDictionary<string, int>> _termFreqs;
    private readonly int[] _docLengths;
    private readonly Dictionary<string, int> _docFreq;
    private readonly double _avgDocLen;
    private readonly int _n;

    public BM25Scorer(IReadOnlyList<IReadOnlyList<string>> tokenizedDocs)
    {
        _n = tokenizedDocs.Count;
        _termFreqs = tokenizedDocs.Select(CountTerms).ToList();
        _docLengths = tokenizedDocs.Select(d => d.Count).ToArray();
        _avgDocLen = _n == 0 ? 0.0 : _docLengths.Average();
        _docFreq = new Dictionary<string, int>();
        foreach (var tf in _termFreqs)
            foreach (var t in tf.Keys)
                _docFreq[t] = _docFreq.GetValueOrDefault(t) + 1;
    }

    private double Idf(string term)
    {
        int df = _docFreq.GetValueOrDefault(term);
        // The +1 inside the log keeps the IDF positive even for a term in every document: with 10
        // documents and df=10, the result is ln(1.048) ≈ 0.047.
        return Math.Log((_n - df + 0.5) / (df + 0.5) + 1.0);
    }

    public double Score(IReadOnlyList<string> queryTokens, int docIndex)
    {
        // An out-of-range index, or a corpus whose documents are all empty (average 0), scores 0
        // instead of throwing or dividing by zero.
        if (docIndex < 0 || docIndex >= _n || _avgDocLen == 0) return 0.0;
        var tf = _termFreqs[docIndex];
        double docLen = _docLengths[docIndex];
        double total = 0.0;
        // A query term repeated in the query counts only once.
        foreach (string term in queryTokens.Distinct())
        {
            if (!tf.TryGetValue(term, out int f) || f == 0) continue;
            double numerator = f * (K1 + 1.0);
            // For a document of average length this reduces to f + K1, so f=1 gives 2.2/2.2 = 1
            // before IDF.
            double denominator = f + K1 * (1.0 - B + B * (docLen / _avgDocLen));
            total += Idf(term) * (numerator / denominator);
        }
        return total;
    }

    public double[] ScoreAll(IReadOnlyList<string> queryTokens)
    {
        var scores = new double[_n];
        for (int i = 0; i < _n; i++) scores[i] = Score(queryTokens, i);
        return scores;
    }

    private static Dictionary<string, int> CountTerms(IReadOnlyList<string> doc)
    {
        var m = new Dictionary<string, int>();
        foreach (var t in doc) m[t] = m.GetValueOrDefault(t) + 1;
        return m;
    }
}
