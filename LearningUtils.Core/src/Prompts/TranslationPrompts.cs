namespace LearningUtils.Core.Prompts;

/// <summary>Prompt strings for translation.</summary>
public static class TranslationPrompts
{
    /// <summary>System prompt for text-translation tasks. Dynamic fragment: <paramref name="targetLanguage"/>.</summary>
    public static string System(string targetLanguage) =>
        "You are an expert translator. Provide an accurate and natural-sounding translation to " + targetLanguage + ".\n"
        + "Only output the translated text, nothing else. Preserve the original formatting, paragraph structure, and tone.\n"
        + "IMPORTANT: You MUST output the translation entirely in " + targetLanguage + ".";
}
