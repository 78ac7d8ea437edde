namespace LearningUtils.Core.Ingestion;

/// <summary>A page as a browser rendered it.</summary>
public record JsFetchResult(bool Success, string Html, string FinalUrl);
