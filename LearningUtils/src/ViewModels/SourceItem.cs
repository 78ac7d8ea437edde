namespace LearningUtils.ViewModels;

/// <summary>One numbered source card of an answer, matched to its [n] markers.</summary>
public record SourceItem(int Index, string FileName, string Snippet, string FullText, bool IsTable);
