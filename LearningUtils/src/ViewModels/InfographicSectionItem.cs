using LearningUtils.Core.Artifacts;

namespace LearningUtils.ViewModels;

/// <summary>One infographic section with its place, which picks its accent colour.</summary>
public record InfographicSectionItem(InfographicSection Section, int AccentIndex);
