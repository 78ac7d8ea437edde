/*
 * Holds one stored chat turn. Its cited sources and query plan live as JSON strings in mapped
 * columns; the unmapped Sources and Plan properties rebuild objects from them on each read.
 * Callers therefore change them only through SetSources and SetPlan.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LearningUtils.Core.Retrieval;
using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Models;

public class ChatMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? SessionId { get; set; }
    /// <summary>Legacy key of messages saved before sessions existed.</summary>
    public Guid? NotebookId { get; set; }
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? SourcesJson { get; set; }
    public string? PlanJson { get; set; }

    /// <summary>
    /// Deserialized on every get; a null result gives an empty list, and editing the returned list
    /// leaves SourcesJson unchanged.
    /// </summary>
    [NotMapped]
    public IReadOnlyList<ChatSource> Sources => AppJson.TryDeserialize<List<ChatSource>>(SourcesJson) ?? [];

    [NotMapped]
    public QueryIntent? Plan => AppJson.TryDeserialize<QueryIntent>(PlanJson);

    public void SetSources(IReadOnlyList<ChatSource> sources) => SourcesJson = AppJson.TrySerialize(sources);

    public void SetPlan(QueryIntent intent) => PlanJson = AppJson.TrySerialize(intent);
}
