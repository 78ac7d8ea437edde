namespace LearningUtils.Core.Models;

public class Artifact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotebookId { get; set; }
    public Guid? SessionId { get; set; }
    /// <summary>One of ArtifactKinds.</summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Markdown for mind maps and summaries, JSON for infographics and quizzes.</summary>
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int Attempts { get; set; }
    public double BestScorePct { get; set; }
}
