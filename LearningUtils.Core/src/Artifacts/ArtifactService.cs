using LearningUtils.Core.AI;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using LearningUtils.Core.Prompts;
using LearningUtils.Core.Serialization;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Artifacts;

/// <summary>Generates the content of each artifact kind from a notebook's text, in the preferred language.</summary>
public class ArtifactService
{
    private readonly IAIProvider _ai;
    private readonly AppSettings _settings;

    public ArtifactService(IAIProvider provider, IOptions<AppSettings> options)
    {
        _ai = provider;
        _settings = options.Value;
    }

    /// <summary>
    /// Returns the content to store (Markdown for mind maps and summaries, JSON for infographics and quizzes) and
    /// its title, if it has one. Output that does not parse throws <see cref="FormatException"/>.
    /// </summary>
    public async Task<(string Content, string? Title)> GenerateAsync(string kind, string text, ArtifactOptions options,
        Action<ProcessingPhase>? onPhase = null, CancellationToken ct = default)
    {
        await _ai.RequireReadyAsync(ct);
        var lang = _settings.PreferredLanguage;
        // One prompt takes at most MaxChunkCharacters of source; only the summary reads the whole text.
        var source = TransformationService.Clip(text, _ai.MaxChunkCharacters);
        switch (kind)
        {
            case ArtifactKinds.Mindmap:
                var markdown = (await _ai.GenerateAsync(source, MindmapPrompts.Instruction(lang), null, ct)).Trim();
                return (markdown, MindmapNode.Parse(markdown).Text);
            case ArtifactKinds.Infographic:
                var data = InfographicData.Parse(await _ai.GenerateAsync(source, InfographicPrompts.Instruction(lang, options.InfographicDensity), null, ct));
                return (AppJson.TrySerialize(data)!, data.Title);
            case ArtifactKinds.Quiz:
                var quiz = Quiz.Parse(await _ai.GenerateAsync(source, QuizPrompts.Instruction(lang, options.QuestionCount, options.QuizDifficulty), null, ct));
                return (AppJson.TrySerialize(quiz)!, quiz.Title);
            case ArtifactKinds.Summary:
                return (await SummarizeAsync(text, lang, options, onPhase, ct), null);
            default:
                throw new ArgumentException($"Unknown artifact kind '{kind}'.", nameof(kind));
        }
    }

    /// <summary>Key points per piece, then those points condensed, then the summary written from them.</summary>
    private async Task<string> SummarizeAsync(string text, string lang, ArtifactOptions options, Action<ProcessingPhase>? onPhase, CancellationToken ct)
    {
        var max = _ai.MaxChunkCharacters;
        onPhase?.Invoke(ProcessingPhase.ExtractingPoints);
        var points = new List<string>();
        foreach (var piece in TransformationService.SplitAtParagraphs(text, max))
            points.Add((await _ai.GenerateAsync(SummarizationPrompts.Phase1User(lang, piece), SummarizationPrompts.Phase1Instruction, null, ct)).Trim());

        onPhase?.Invoke(ProcessingPhase.Consolidating);
        var condensed = new List<string>();
        foreach (var piece in TransformationService.SplitAtParagraphs(string.Join("\n", points), max))
            condensed.Add((await _ai.GenerateAsync(SummarizationPrompts.Phase2User(lang, piece), SummarizationPrompts.Phase1Instruction, null, ct)).Trim());

        onPhase?.Invoke(ProcessingPhase.Writing);
        var summary = await _ai.GenerateAsync(SummarizationPrompts.Phase3User(lang, TransformationService.Clip(string.Join("\n", condensed), max)),
            SummarizationPrompts.Phase3Instruction(lang, options.SummaryLength, options.SummaryStyle, options.SummaryInstructions ?? ""), null, ct);
        return string.IsNullOrWhiteSpace(summary) ? throw new FormatException("The model returned an empty summary.") : summary.Trim();
    }
}
