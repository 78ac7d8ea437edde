using LearningUtils.Core.Models;

namespace LearningUtils.Core.Retrieval;

/// <summary>
/// One notebook file as handed to retrieval: its position, name, chunks, table of contents
/// and extracted text.
/// </summary>
public sealed class RetrievalFile
{
    /// <summary>
    /// Position of the file within the notebook.
    /// </summary>
    public required int Index { get; init; }

    public required string FileName { get; init; }

    public required IReadOnlyList<NotebookChunk> Chunks { get; init; }

    /// <summary>
    /// Files without a table of contents get an empty list, never null.
    /// </summary>
    public IReadOnlyList<TocEntry> Toc { get; init; } = Array.Empty<TocEntry>();

    public string ExtractedText { get; init; } = "";
}
