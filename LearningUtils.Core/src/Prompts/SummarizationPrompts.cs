using LearningUtils.Core.Models;

namespace LearningUtils.Core.Prompts;

/// <summary>Prompt strings for the three-phase summarization.</summary>
public static class SummarizationPrompts
{
    // ── Phase 1 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// System instruction for phase 1 (bullet extraction per chunk).
    /// </summary>
    public const string Phase1Instruction =
        "You extract key points from text. Output only a bulleted list — lines beginning with '- '. No introduction, no conclusion, no headings.";

    /// <summary>User message for phase 1: asks the model to extract key points from a text chunk.</summary>
    public static string Phase1User(string language, string chunk) =>
        $"Extract the key points from the following text as a bulleted list in {language}:\n{chunk}";

    // ── Phase 2 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// User prompt for phase 2 (condensation). Dynamic fragment: <paramref name="bullets"/> —
    /// the output of phase 1 passed as input for consolidation.
    /// </summary>
    public static string Phase2User(string language, string bullets) =>
        $"Condense these bullet points into a tighter bulleted list in {language}. "
        + $"Keep the same level of detail; just remove redundancy:\n{bullets}";

    // ── Phase 3 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Formatting instructions for the final summary phase: length and style hints, the
    /// language directive and Markdown rules, with the optional user custom text appended last.
    /// </summary>
    public static string Phase3Instruction(string language, SummaryLength length, SummaryStyle style, string custom) =>
        PromptHelpers.AppendingCustomSystemPrompt(
            $"{LengthHint(length)} {StyleHint(style)}\n{PromptHelpers.LanguageDirective(language)}\n"
            + "Use Markdown formatting (headings, bullets, bold for key terms). For filenames, identifiers, paths, and inline code, use Markdown backticks — never LaTeX \\text{} or $...$. Reserve $…$ and $$…$$ for actual math.",
            custom);

    /// <summary>User message for phase 3: final summary synthesis. Dynamic fragment: <paramref name="bullets"/>.</summary>
    public static string Phase3User(string language, string bullets) =>
        $"Write a cohesive summary in {language} from the following key points. Do not repeat the points "
        + $"verbatim; weave them into flowing text:\n{bullets}";

    // ── Hints ────────────────────────────────────────────────────────────────

    /// <summary>Maps <see cref="SummaryLength"/> to a one-sentence length hint for the phase-3 prompt.</summary>
    public static string LengthHint(SummaryLength length) => length switch
    {
        SummaryLength.Brief => "Write a brief summary of 2–3 sentences.",
        SummaryLength.Moderate => "Write a summary covering the main points.",
        SummaryLength.Detailed => "Write a comprehensive, detailed summary.",
        _ => "Write a summary covering the main points.",
    };

    /// <summary>Maps <see cref="SummaryStyle"/> to a one-sentence style hint for the phase-3 prompt.</summary>
    public static string StyleHint(SummaryStyle style) => style switch
    {
        SummaryStyle.Paragraph => "Use flowing paragraphs.",
        SummaryStyle.BulletPoints => "Use bullet points grouped under short headings.",
        SummaryStyle.Academic => "Use a formal, structured academic style.",
        SummaryStyle.KeyTakeaways => "Present the key takeaways as a numbered list.",
        _ => "Use flowing paragraphs.",
    };
}
