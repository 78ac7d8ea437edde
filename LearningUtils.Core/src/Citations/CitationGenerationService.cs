using System.Runtime.CompilerServices;
using LearningUtils.Core.AI;
using LearningUtils.Core.Prompts;

namespace LearningUtils.Core.Citations;

/// <summary>
/// Turns URL and pasted-text sources into a numbered bibliography in one style, written by the local model.
/// </summary>
public class CitationGenerationService
{
    private readonly CitationService _citations;
    private readonly IAIProvider _provider;

    public CitationGenerationService(CitationService citations, IAIProvider provider)
    {
        _citations = citations;
        _provider = provider;
    }

    /// <summary>
    /// Each yielded item is the whole bibliography so far. <paramref name="onStatus"/> gets a line per
    /// source fetched, a note for a source that could not be read, and one while the model writes.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(IReadOnlyList<CitationSourceInput> sources, CitationStyle style,
        string? customSystemPrompt, string? customInstruction, Action<string>? onStatus,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Checked before fetching, so no page is downloaded when nothing can write the entries.
        await _provider.RequireReadyAsync(ct);

        var metadata = new List<CitationMetadata>();
        for (var i = 0; i < sources.Count; i++)
        {
            onStatus?.Invoke($"Fetching source {i + 1} of {sources.Count}…");
            var m = await _citations.GetMetadataAsync(sources[i], ct);
            if (m.Note is not null) onStatus?.Invoke($"Source {i + 1}: {m.Note}");
            metadata.Add(m);
        }

        onStatus?.Invoke($"Writing {CitationStyleInfo.RawValue(style)} citations…");
        await foreach (var text in _provider.GenerateStreamAsync(
            CitationPrompts.User(style, metadata, customInstruction ?? ""),
            CitationPrompts.Instruction(style, customSystemPrompt ?? ""), ct: ct))
            yield return text;
    }
}
