namespace LearningUtils.Core.Models;

public class Notebook
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>A NotebookVisuals.IconChoices key; null picks one from the id.</summary>
    public string? Icon { get; set; }
    /// <summary>Accent 0–7; null picks one from the id.</summary>
    public int? AccentColorIndex { get; set; }
    public ICollection<NotebookFile> Files { get; set; } = new List<NotebookFile>();
    public ICollection<ChatSession> Sessions { get; set; } = new List<ChatSession>();
}
