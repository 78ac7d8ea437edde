using LearningUtils.Core.AI;

namespace LearningUtils.Core.Citations;

public class CitationGenerationService
{
    public CitationGenerationService(CitationService citations, IAIProvider provider) { }

    public IAsyncEnumerable<string> GenerateStreamAsync(IReadOnlyList<CitationSourceInput> sources, CitationStyle style,
        string? customSystemPrompt, string? customInstruction, Action<string>? onStatus, CancellationToken ct = default) =>
        throw new NotImplementedException("Citations: metadata, bibliography generation, styles");
}
