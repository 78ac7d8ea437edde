/*
 * Embedding provider that reports itself unavailable and returns empty vectors, with Dimension 0
 * matching their length.
 */
using LearningUtils.Core.AI;

namespace LearningUtils.Core.Embeddings;

/// <summary>
/// No-op stand-in used when semantic search isn't available.
/// Every embedding comes back empty.
/// </summary>
public sealed class NullEmbeddingProvider : IEmbeddingProvider
{
    public bool IsAvailable => false;
    public int Dimension => 0;

    public Task<bool> EnsureReadyAsync(CancellationToken ct = default)
        => Task.FromResult(false);

    public Task<float[]> EmbedAsync(string text, EmbeddingKind kind = EmbeddingKind.Passage,
        CancellationToken ct = default)
        => Task.FromResult(Array.Empty<float>());

    /// <summary>
    /// One empty vector per input text, so callers can pair results with inputs by index; an empty
    /// list gives an empty result.
    /// </summary>
    public Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts,
        EmbeddingKind kind = EmbeddingKind.Passage, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<float[]>>(texts.Select(_ => Array.Empty<float>()).ToList());
}
