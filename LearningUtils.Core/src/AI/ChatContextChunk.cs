namespace LearningUtils.Core.AI;

/// <summary>One numbered passage of the corpus an answer is written from.</summary>
public class ChatContextChunk
{
    public int CitationIndex { get; set; }
    public string FileName { get; set; } = "";
    public string Text { get; set; } = "";
    public string? SectionTitle { get; set; }
    public bool IsTable { get; set; }
}
