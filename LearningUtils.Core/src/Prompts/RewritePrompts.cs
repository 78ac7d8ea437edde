namespace LearningUtils.Core.Prompts;

/// <summary>Prompt strings for text rewriting.</summary>
public static class RewritePrompts
{
    /// <summary>
    /// Builds the system prompt for text rewriting. When <paramref name="style"/> is
    /// whitespace the default phrase is used.
    /// </summary>
    public static string System(string language, string style)
    {
        // Whitespace-only style counts as absent; any other style text is inserted verbatim.
        var taskInstruction = string.IsNullOrWhiteSpace(style)
            ? "in a clear, polished style"
            : "in this style: " + style;
        return
            "You are an expert editor. Rewrite the user's text " + taskInstruction + ".\n"
            + "Preserve all meaning, facts, and information. Change only voice, tone, phrasing, and sentence structure.\n"
            + "Do NOT add new information, opinions, or commentary. Do NOT summarize unless the style explicitly calls for brevity.\n"
            + "Output ONLY the rewritten text — no preamble, no explanation, no surrounding quotes.\n"
            + PromptHelpers.LanguageDirective(language);
    }
}
