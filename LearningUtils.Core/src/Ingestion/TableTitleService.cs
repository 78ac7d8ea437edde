using LearningUtils.Core.AI;
using LearningUtils.Core.Models;
using LearningUtils.Core.Prompts;
using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Ingestion;

/// <summary>
/// Has the model title the Markdown tables in a file's chunks and puts a "Table: &lt;title&gt;"
/// line above each one, the marker retrieval looks for on results questions.
/// </summary>
public class TableTitleService
{
    /// <summary>Tables per titling request.</summary>
    private const int Batch = 10;
    private const int MaxTableChars = 1500;

    private readonly IAIProvider _ai;

    public TableTitleService(IAIProvider ai) => _ai = ai;

    private sealed record TableTitle(int I, string? Title);

    public async Task TitleTablesAsync(IReadOnlyList<NotebookChunk> chunks, CancellationToken ct = default)
    {
        // A table starts at a pipe row whose line above is not one.
        var tables = chunks.SelectMany(c =>
        {
            var lines = c.Text.Split('\n');
            return Enumerable.Range(0, lines.Length)
                .Where(i => IsRow(lines[i]) && (i == 0 || !IsRow(lines[i - 1])))
                .Select(i => (Chunk: c, Lines: lines, Start: i));
        }).ToList();

        var titles = new Dictionary<(NotebookChunk, int), string>();
        foreach (var batch in tables.Chunk(Batch))
        {
            var prompt = string.Join("\n\n", batch.Select((t, i) =>
                $"[{i}]\n" +
                (t.Chunk.SectionKey is { } section ? $"Section: {section}\n" : "") +
                // Extractors leave a blank line above a table, so the caption is the nearest line with text.
                (t.Lines.Take(t.Start).LastOrDefault(l => l.Trim().Length > 0) is { } caption ? $"Caption: {caption}\n" : "") +
                PromptHelpers.Cut(string.Join("\n", t.Lines.Skip(t.Start).TakeWhile(IsRow)), MaxTableChars)));
            var reply = await _ai.GenerateAsync(prompt, TocPrompts.TableTitlesInstruction, ct: ct);
            foreach (var r in ModelReplyJson.Read<List<TableTitle>>(reply, '[', ']') ?? [])
                if (r.I >= 0 && r.I < batch.Length && !string.IsNullOrWhiteSpace(r.Title))
                    titles[(batch[r.I].Chunk, batch[r.I].Start)] = r.Title.Trim();
        }

        foreach (var chunk in titles.Keys.Select(k => k.Item1).Distinct())
        {
            var lines = chunk.Text.Split('\n').ToList();
            // From the bottom up, so the line numbers of the tables above stay valid.
            foreach (var start in titles.Keys.Where(k => k.Item1 == chunk).Select(k => k.Item2).OrderDescending())
                lines.Insert(start, "Table: " + titles[(chunk, start)]);
            chunk.Text = string.Join("\n", lines);
        }
    }

    private static bool IsRow(string line) => line.TrimStart().StartsWith('|');
}
