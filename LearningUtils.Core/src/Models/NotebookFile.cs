namespace LearningUtils.Core.Models;

public class NotebookFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotebookId { get; set; }
    /// <summary>The file name, or the page title or URL of a web source.</summary>
    public string OriginalName { get; set; } = "";
    public string ExtractedText { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Stored as JSON; files without a table of contents have an empty list.</summary>
    public List<TocEntry> TableOfContents { get; set; } = new();
    public ICollection<NotebookChunk> Chunks { get; set; } = new List<NotebookChunk>();
}
