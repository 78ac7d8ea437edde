using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Ingestion;

/// <summary>Embeds a file's chunks for semantic search.</summary>
public class EnrichmentService
{
    /// <summary>Chunks sent per embedding request.</summary>
    private const int BatchSize = 32;

    private readonly IEmbeddingProvider _embedder;

    public EnrichmentService(IEmbeddingProvider embedder) => _embedder = embedder;

    /// <summary>
    /// Stores each chunk's passage vector. Returns false, leaving the chunks without vectors,
    /// when the embedding engine cannot be made ready; search then falls back to BM25.
    /// </summary>
    public async Task<bool> EmbedAsync(IReadOnlyList<NotebookChunk> chunks, CancellationToken ct = default)
    {
        if (!await _embedder.EnsureReadyAsync(ct)) return false;
        foreach (var batch in chunks.Chunk(BatchSize))
        {
            var vectors = await _embedder.EmbedBatchAsync(batch.Select(c => c.Text).ToList(), EmbeddingKind.Passage, ct);
            for (var i = 0; i < batch.Length; i++)
                batch[i].Embedding = vectors[i].Length > 0 ? EmbeddingMath.Pack(vectors[i]) : null;
        }
        return true;
    }
}
