namespace LearningUtils.Core.Prompts;

/// <summary>
/// Shared prompt-construction helpers — pure string manipulation.
/// </summary>
public static class PromptHelpers
{
    /// <summary>
    /// Forces the model to answer in the requested language regardless of the question's own
    /// language or the language of the retrieved sources.
    /// </summary>
    public static string LanguageDirective(string language) =>
        $"OUTPUT LANGUAGE — write your ENTIRE response in {language}. This is required even when the "
        + $"question or the source documents are in another language: translate your answer into {language}. "
        + $"All prose, explanations and any refusal phrase must be in {language}; only the `[N]` citation "
        + $"markers stay as digits. Switch to a different language ONLY if the user explicitly asks you to.";

    /// <summary>Returns a "\n\nAdditional instructions: {raw}" suffix when non-whitespace, else "".</summary>
    public static string AdditionalInstructions(string raw)
        => string.IsNullOrWhiteSpace(raw) ? "" : $"\n\nAdditional instructions: {raw}";

    /// <summary>Appends "\n" + <paramref name="custom"/> when <paramref name="custom"/> is non-whitespace.</summary>
    public static string AppendingCustomSystemPrompt(string basePrompt, string custom)
        => !string.IsNullOrWhiteSpace(custom) ? basePrompt + "\n" + custom : basePrompt;

    /// <summary>At most <paramref name="max"/> characters of <paramref name="text"/>, with "…" where it was cut.</summary>
    public static string Cut(string text, int max) => text.Length > max ? text[..max].TrimEnd() + "…" : text;
}
