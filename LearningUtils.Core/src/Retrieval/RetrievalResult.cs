using LearningUtils.Core.AI;
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Retrieval;

/// <summary>
/// A retrieved, ranked pool of source context for a question: the chunks themselves, the
/// matching citation metadata and a summary.
/// </summary>
public sealed class RetrievalResult
{
    /// <summary>
    /// Chunks and Sources are separate lists; nothing here enforces that their lengths or orders
    /// match.
    /// </summary>
    public required IReadOnlyList<ChatContextChunk> Chunks { get; init; }

    public required IReadOnlyList<ChatSource> Sources { get; init; }

    public required string Summary { get; init; }
}
