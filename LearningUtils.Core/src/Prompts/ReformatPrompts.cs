namespace LearningUtils.Core.Prompts;

/// <summary>Prompt strings for reformatting.</summary>
public static class ReformatPrompts
{
    /// <summary>
    /// Builds the system prompt for reformatting tasks. An empty <paramref name="formats"/> list
    /// or one containing "auto" lets the model choose the format(s). <paramref name="customFormat"/>
    /// is only appended when non-whitespace.
    /// </summary>
    public static string System(
        string language,
        IReadOnlyList<string> formats,
        string customFormat,
        bool addHeadings,
        bool boldKeyTerms)
    {
        // A single "auto" anywhere in the list overrides every other named format. Matching is
        // case-insensitive.
        var formatClause = formats.Count == 0 || formats.Any(f => f.Equals("auto", StringComparison.OrdinalIgnoreCase))
            ? "Choose the most appropriate format(s) (bullets, numbered lists, tables, outlines, or Q&A)."
            : "Use the following format(s) where appropriate: " + string.Join(", ", formats) + ".";

        var prompt = "You are a formatting expert. Restructure the user's text into the requested format(s) using Markdown.\n"
            + formatClause;

        if (addHeadings)
        {
            prompt += " Insert Markdown headings (## / ###) to structure the content.";
        }

        if (boldKeyTerms)
        {
            prompt += " Bold key terms with **term**.";
        }

        if (!string.IsNullOrWhiteSpace(customFormat))
        {
            // Custom text is appended raw after a space, so it reads as a continuation of the
            // format sentence.
            prompt += " " + customFormat;
        }

        // The fact-preservation and language lines always come last, after any optional clauses.
        prompt +=
            $"\nPreserve all facts and meaning — do not add new information, opinions, or commentary."
            + $"\nOutput ONLY the reformatted text — no preamble, no explanation, no surrounding quotes."
            + $"\n{PromptHelpers.LanguageDirective(language)}";

        return prompt;
    }

    /// <summary>
    /// Instruction for the table-of-contents sub-task.
    /// </summary>
    public const string TocSubInstruction =
        "Output ONLY the TOC list — one '- [Heading](#heading)' line per heading found in the document. No preamble, no explanation.";
}
