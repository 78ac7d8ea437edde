using LearningUtils.Core.AI;
using LearningUtils.Core.Models;
using LearningUtils.Core.Prompts;
using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Ingestion;

/// <summary>
/// Builds a file's table of contents over its chunk positions: from its headings, else from the
/// model's segmentation, else by an even split; then the model summarises each section.
/// </summary>
public class TocService
{
    /// <summary>Sections per summarising request.</summary>
    private const int SummaryBatch = 12;
    /// <summary>An even split aims at this many chunks a section, in at most eight sections.</summary>
    private const int ChunksPerPart = 5;

    private readonly IAIProvider _ai;

    public TocService(IAIProvider ai) => _ai = ai;

    private sealed record Segment(string? Title, string? Summary, int StartChunk, int EndChunk);
    private sealed record SectionSummary(int I, string? Summary);

    /// <summary>Needs the chat model ready; <see cref="Outline"/> needs no model.</summary>
    public async Task<List<TocEntry>> BuildAsync(IReadOnlyList<NotebookChunk> chunks, CancellationToken ct = default)
    {
        if (chunks.Count == 0) return [];
        var toc = FromHeadings(chunks) ?? await SegmentAsync(chunks, ct) ?? EvenSplit(chunks);
        await SummariseAsync(toc, chunks, ct);
        return toc;
    }

    /// <summary>The contents without the model: headings, else an even split, with no summaries.</summary>
    public static List<TocEntry> Outline(IReadOnlyList<NotebookChunk> chunks) =>
        FromHeadings(chunks) ?? EvenSplit(chunks);

    /// <summary>One entry per run of chunks under one heading; null when there are fewer than two.</summary>
    private static List<TocEntry>? FromHeadings(IReadOnlyList<NotebookChunk> chunks)
    {
        var toc = new List<TocEntry>();
        foreach (var c in chunks.Where(c => c.SectionKey is not null))
        {
            if (toc.Count > 0 && toc[^1].Title == c.SectionKey) toc[^1].LastPosition = c.Position;
            else toc.Add(new TocEntry { Title = c.SectionKey!, FirstPosition = c.Position, LastPosition = c.Position, Origin = TocOrigin.Heading });
        }
        if (toc.Count < 2) return null;
        // Text before the first heading belongs to the first section.
        toc[0].FirstPosition = chunks[0].Position;
        return toc;
    }

    private async Task<List<TocEntry>?> SegmentAsync(IReadOnlyList<NotebookChunk> chunks, CancellationToken ct)
    {
        var excerptChars = Math.Max(60, _ai.MaxChunkCharacters / chunks.Count);
        var prompt = string.Join("\n\n", chunks.Select((c, i) => $"[{i}] {PromptHelpers.Cut(c.Text, excerptChars)}"));
        var reply = await _ai.GenerateAsync(prompt, TocPrompts.SegmentChunksInstruction(chunks.Count - 1), ct: ct);
        var segments = ModelReplyJson.Read<List<Segment>>(reply, '[', ']')?.Where(s => !string.IsNullOrWhiteSpace(s.Title))
            .OrderBy(s => s.StartChunk).ToList();
        if (segments is not { Count: > 0 }) return null;

        // Sections are made contiguous: each runs up to the next one's start, the first from
        // chunk 0 and the last to the final chunk.
        var toc = new List<TocEntry>();
        for (var k = 0; k < segments.Count; k++)
        {
            var first = k == 0 ? 0 : Math.Clamp(segments[k].StartChunk, 0, chunks.Count - 1);
            var last = k + 1 < segments.Count ? Math.Min(segments[k + 1].StartChunk - 1, chunks.Count - 1) : chunks.Count - 1;
            if (first > last) continue;
            toc.Add(new TocEntry
            {
                Title = segments[k].Title!.Trim(), Summary = segments[k].Summary,
                FirstPosition = chunks[first].Position, LastPosition = chunks[last].Position, Origin = TocOrigin.Generated,
            });
        }
        return toc;
    }

    private static List<TocEntry> EvenSplit(IReadOnlyList<NotebookChunk> chunks)
    {
        if (chunks.Count == 0) return [];
        var parts = Math.Clamp((chunks.Count + ChunksPerPart - 1) / ChunksPerPart, 1, 8);
        var size = (chunks.Count + parts - 1) / parts;
        return chunks.Chunk(size).Select(part => new TocEntry
        {
            Title = PromptHelpers.Cut(part[0].Text.Split('\n')[0].TrimStart('#', ' '), 60),
            FirstPosition = part[0].Position, LastPosition = part[^1].Position, Origin = TocOrigin.EvenSplit,
        }).ToList();
    }

    /// <summary>Fills in the summaries the entries lack.</summary>
    private async Task SummariseAsync(List<TocEntry> toc, IReadOnlyList<NotebookChunk> chunks, CancellationToken ct)
    {
        foreach (var batch in toc.Where(e => string.IsNullOrWhiteSpace(e.Summary)).Chunk(SummaryBatch))
        {
            var excerptChars = _ai.MaxChunkCharacters / batch.Length;
            var prompt = string.Join("\n\n", batch.Select((e, i) => $"[{i}] {e.Title}\n" + PromptHelpers.Cut(string.Join("\n",
                chunks.Where(c => c.Position >= e.FirstPosition && c.Position <= e.LastPosition).Select(c => c.Text)), excerptChars)));
            var reply = await _ai.GenerateAsync(prompt, TocPrompts.SummariseSectionsInstruction, ct: ct);
            foreach (var s in ModelReplyJson.Read<List<SectionSummary>>(reply, '[', ']') ?? [])
                if (s.I >= 0 && s.I < batch.Length && !string.IsNullOrWhiteSpace(s.Summary)) batch[s.I].Summary = s.Summary.Trim();
        }
    }
}
