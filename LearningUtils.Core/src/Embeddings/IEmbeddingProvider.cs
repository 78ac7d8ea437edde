/*
 * Contract for turning text into float vectors, one text or a batch at a time, where EmbeddingKind
 * marks passage versus query text.
 */
namespace LearningUtils.Core.Embeddings;

public enum EmbeddingKind { Passage, Query }

public interface IEmbeddingProvider
{
    bool IsAvailable { get; }
    Task<bool> EnsureReadyAsync(CancellationToken ct = default);
    int Dimension { get; }

    Task<float[]> EmbedAsync(string text, EmbeddingKind kind = EmbeddingKind.Passage, CancellationToken ct = default);

    Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IReadOnlyList<string> texts, EmbeddingKind kind = EmbeddingKind.Passage, CancellationToken ct = default);
}
