using System.Text;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Prompts;
using LearningUtils.Core.Retrieval;
using LearningUtils.Core.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI;

/// <summary>The model calls of a chat turn: intent, query rewrite, HyDE, rerank and the cited answer.</summary>
public class AIService
{
    /// <summary>History messages longer than this are cut in the transcript the small calls see.</summary>
    private const int HistoryEntryCap = 600;

    private readonly IAIProvider _provider;
    private readonly AppSettings _settings;
    private readonly ILogger<AIService> _logger;

    public AIService(IAIProvider provider, IOptions<AppSettings> options, ILogger<AIService> logger)
    {
        _provider = provider;
        _settings = options.Value;
        _logger = logger;
    }

    /// <summary>Tags the question's shape; output that does not parse gives the default, adjusted by the phrase heuristics.</summary>
    public async Task<QueryIntent> ClassifyIntentAsync(string question, IReadOnlyList<(string Role, string Content)> history, CancellationToken ct = default)
    {
        var raw = await GenerateAsync(Transcript(question, history), RetrievalPrompts.IntentClassifierInstruction, ct);
        var dto = ModelReplyJson.Read<IntentJson>(raw, '{', '}');
        if (dto is null)
        {
            _logger.LogWarning("Intent output did not parse: {Output}", raw);
            var fallback = QueryIntent.Default;
            if (RetrievalTerms.IsOverviewQuery(question)) (fallback.Kind, fallback.Depth) = (QueryKind.Overview, QueryDepth.Deep);
            if (RetrievalTerms.IsTableQuery(question)) fallback.Format = QueryFormat.Table;
            return fallback;
        }
        var parts = dto.Parts?.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        var kind = dto.Kind ?? QueryKind.Other;
        return new QueryIntent
        {
            Kind = kind,
            // The instruction demands it, but a small model may still pair overview with another depth.
            Depth = kind == QueryKind.Overview ? QueryDepth.Deep : dto.Depth ?? QueryDepth.Standard,
            Format = dto.Format ?? QueryFormat.Prose,
            SubQuestions = parts is { Count: > 1 } ? parts : null,
        };
    }

    /// <summary>A standalone search query for a follow-up; the question itself when the model gives nothing.</summary>
    public async Task<string> RewriteQueryAsync(string question, IReadOnlyList<(string Role, string Content)> history, CancellationToken ct = default)
    {
        var rewritten = (await GenerateAsync(Transcript(question, history), RetrievalPrompts.QueryRewriteInstruction, ct)).Trim();
        return rewritten.Length > 0 ? rewritten : question;
    }

    /// <summary>A hypothetical answer to embed in place of the question.</summary>
    public async Task<string?> HydeAsync(string question, CancellationToken ct = default) =>
        (await GenerateAsync(question, RetrievalPrompts.HydeInstruction, ct)).Trim();

    /// <summary>Indices into <paramref name="passages"/>, most relevant first; null when the output does not parse.</summary>
    public async Task<IReadOnlyList<int>?> RerankAsync(string question, IReadOnlyList<string> passages, int keepTop, CancellationToken ct = default)
    {
        // The candidates share one prompt, so each gets an equal slice of the provider's budget.
        var cap = Math.Max(200, _provider.MaxChunkCharacters / Math.Max(1, passages.Count));
        var prompt = new StringBuilder($"Question: {question}\n\nCandidates:\n");
        for (var i = 0; i < passages.Count; i++)
            prompt.Append('[').Append(i).Append("] ").AppendLine(PromptHelpers.Cut(passages[i], cap).ReplaceLineEndings(" "));
        var raw = await GenerateAsync(prompt.ToString(), RetrievalPrompts.RerankInstruction(keepTop), ct);
        var indices = ModelReplyJson.Read<List<int>>(raw, '[', ']');
        if (indices is null) _logger.LogWarning("Rerank output did not parse: {Output}", raw);
        // The caller indexes its pool with these, so out-of-range picks must never reach it.
        return indices?.Where(i => i >= 0 && i < passages.Count).Distinct().ToList();
    }

    /// <summary>Writes the cited answer from the numbered chunks, streaming the whole text so far to <paramref name="onProgress"/>.</summary>
    public async Task<string> ChatAsync(IReadOnlyList<ChatContextChunk> chunks, IReadOnlyList<(string Role, string Content)> history, string question,
        QueryIntent intent, Action<ChatPhase>? onPhase, Action<string>? onProgress, CancellationToken ct = default)
    {
        await _provider.RequireReadyAsync(ct);
        var language = _settings.PreferredLanguage;
        var texts = chunks.Select(c => c.Text).ToList();
        var corpus = Corpus(chunks, texts);
        if (corpus.Length > _provider.MaxChunkCharacters)
        {
            onPhase?.Invoke(ChatPhase.Condensing);
            for (var i = 0; i < texts.Count; i++)
            {
                var condensed = await GenerateAsync(CompressionPrompts.UserPrompt(texts[i]), CompressionPrompts.SystemInstruction(language), ct);
                if (ChatResponseSanitizer.HasVisibleText(condensed)) texts[i] = condensed.Trim();
            }
            corpus = Corpus(chunks, texts);
        }

        // Raised before streaming so the app shows prompt progress while the model reads the sources.
        onPhase?.Invoke(ChatPhase.Writing);
        var system = ChatPrompts.BuildSystemPrompt(language, intent.PromptGuidance, corpus, chunks.Count > 0);
        var last = "";
        await foreach (var soFar in _provider.GenerateChatStreamAsync(history, question, system, null, ct))
        {
            last = soFar;
            onProgress?.Invoke(soFar);
        }
        var answer = ChatResponseSanitizer.Clean(last).Trim();
        return ChatResponseSanitizer.HasVisibleText(answer) ? answer : ChatPrompts.EmptyAnswerFallback();
    }

    private async Task<string> GenerateAsync(string prompt, string instructions, CancellationToken ct)
    {
        await _provider.RequireReadyAsync(ct);
        return ChatResponseSanitizer.Clean(await _provider.GenerateAsync(prompt, instructions, null, ct));
    }

    /// <summary>The question alone, or after the conversation it follows so references can be resolved.</summary>
    private static string Transcript(string question, IReadOnlyList<(string Role, string Content)> history)
    {
        if (history.Count == 0) return question;
        var sb = new StringBuilder("Conversation:\n");
        foreach (var (role, content) in history) sb.Append(role).Append(": ").AppendLine(PromptHelpers.Cut(content, HistoryEntryCap).ReplaceLineEndings(" "));
        return sb.Append("\nQuestion: ").Append(question).ToString();
    }

    /// <summary>"[N] file · Section: … · Table" headers, each followed by its text.</summary>
    private static string Corpus(IReadOnlyList<ChatContextChunk> chunks, IReadOnlyList<string> texts)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < chunks.Count; i++)
        {
            var c = chunks[i];
            sb.Append('[').Append(c.CitationIndex).Append("] ").Append(c.FileName);
            if (!string.IsNullOrWhiteSpace(c.SectionTitle)) sb.Append(" · Section: ").Append(c.SectionTitle);
            if (c.IsTable) sb.Append(" · Table");
            sb.AppendLine().AppendLine(texts[i]).AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    private sealed record IntentJson(QueryKind? Kind, QueryDepth? Depth, QueryFormat? Format, List<string>? Parts);
}
