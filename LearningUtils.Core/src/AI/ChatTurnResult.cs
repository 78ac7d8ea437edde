using LearningUtils.Core.Models;
using LearningUtils.Core.Retrieval;

namespace LearningUtils.Core.AI;

/// <summary>What one chat turn produced, for the UI.</summary>
public class ChatTurnResult
{
    public required ChatMessage AssistantMessage { get; init; }
    public required QueryIntent Intent { get; init; }
    /// <summary>For example "Searched N chunks · M files".</summary>
    public string RetrievalSummary { get; init; } = "";
}
