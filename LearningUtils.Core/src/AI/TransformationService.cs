using System.Text.RegularExpressions;
using LearningUtils.Core.Prompts;

namespace LearningUtils.Core.AI;

/// <summary>Translates, rewrites or reformats a text piece by piece, so any length fits the model.</summary>
public class TransformationService
{
    private readonly IAIProvider _ai;

    public TransformationService(IAIProvider provider) => _ai = provider;

    public Task<string> TranslateAsync(string text, string targetLanguage, Action<double>? onProgress = null, CancellationToken ct = default) =>
        RunAsync(text, TranslationPrompts.System(targetLanguage), 0, onProgress, ct);

    public Task<string> RewriteAsync(string text, string language, string? style = null, Action<double>? onProgress = null, CancellationToken ct = default) =>
        RunAsync(text, RewritePrompts.System(language, style ?? ""), 0, onProgress, ct);

    public async Task<string> ReformatAsync(string text, string language, IReadOnlyList<string> formats, bool addHeadings = false, bool boldKeyTerms = false,
        bool addToc = false, Action<double>? onProgress = null, CancellationToken ct = default)
    {
        var system = ReformatPrompts.System(language, formats, "", addHeadings, boldKeyTerms);
        var result = await RunAsync(text, system, addToc ? 1 : 0, onProgress, ct);
        if (!addToc) return result;
        // The TOC only needs the headings; sending just those keeps a long document within one prompt.
        var headings = string.Join("\n", result.Split('\n').Where(l => l.TrimStart().StartsWith('#')));
        var toc = await _ai.GenerateAsync(Clip(headings.Length > 0 ? headings : result, _ai.MaxChunkCharacters), ReformatPrompts.TocSubInstruction, null, ct);
        onProgress?.Invoke(1);
        return toc.Trim() + "\n\n" + result;
    }

    /// <summary>Sends each piece with the instruction and joins the replies; <paramref name="extraSteps"/> are calls the caller makes after.</summary>
    private async Task<string> RunAsync(string text, string instructions, int extraSteps, Action<double>? onProgress, CancellationToken ct)
    {
        await _ai.RequireReadyAsync(ct);
        var pieces = SplitAtParagraphs(text, _ai.MaxChunkCharacters);
        var done = new List<string>();
        onProgress?.Invoke(0);
        foreach (var piece in pieces)
        {
            done.Add((await _ai.GenerateAsync(piece, instructions, null, ct)).Trim());
            onProgress?.Invoke((double)done.Count / (pieces.Count + extraSteps));
        }
        return string.Join("\n\n", done);
    }

    /// <summary>
    /// Cuts a text into pieces of at most <paramref name="max"/> characters, each ending at a paragraph end;
    /// a paragraph longer than that is cut at its last space before the limit.
    /// </summary>
    public static List<string> SplitAtParagraphs(string text, int max)
    {
        var pieces = new List<string>();
        var current = "";
        foreach (var para in Regex.Split(text, @"(?:\r?\n[ \t]*){2,}"))
        {
            var p = para.TrimStart('\r', '\n').TrimEnd();
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (current.Length > 0 && current.Length + 2 + p.Length <= max) { current += "\n\n" + p; continue; }
            if (current.Length > 0) pieces.Add(current);
            while (p.Length > max)
            {
                var cut = p.LastIndexOf(' ', max - 1);
                if (cut <= 0) cut = max;
                pieces.Add(p[..cut].TrimEnd());
                p = p[cut..].TrimStart();
            }
            current = p;
        }
        if (current.Length > 0) pieces.Add(current);
        return pieces;
    }

    public static string Clip(string text, int max) => text.Length > max ? text[..max] : text;
}
