/*
 * A named chat thread in one notebook; each new session gets a fresh Id and UTC timestamps.
 */
namespace LearningUtils.Core.Models;

public class ChatSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid NotebookId { get; set; }
    public string Name { get; set; } = "New session";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
