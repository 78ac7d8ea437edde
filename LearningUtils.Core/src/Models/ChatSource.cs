namespace LearningUtils.Core.Models;

/// <summary>A cited source of an answer, stored as JSON inside its ChatMessage.</summary>
public class ChatSource
{
    /// <summary>1-based; equals the [N] marker.</summary>
    public int Index { get; set; }
    public string FileName { get; set; } = "";
    public int ChunkPosition { get; set; }
    public string Snippet { get; set; } = "";
    public string? FullText { get; set; }
    public string? SectionTitle { get; set; }
    public bool? IsTable { get; set; }
}
