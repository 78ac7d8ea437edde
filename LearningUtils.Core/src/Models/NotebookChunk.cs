namespace LearningUtils.Core.Models;

public class NotebookChunk
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotebookFileId { get; set; }
    /// <summary>Order in the file; the citation anchor.</summary>
    public int Position { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Packed float32 vector (EmbeddingMath.Pack); null until embedded.</summary>
    public byte[]? Embedding { get; set; }
    /// <summary>Groups the chunks of one section.</summary>
    public string? SectionKey { get; set; }
}
