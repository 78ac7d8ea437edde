namespace LearningUtils.Core.Prompts;

/// <summary>
/// Prompts for compressing source chunks. Depends only on <c>PromptHelpers</c>
/// (same namespace).
/// </summary>
public static class CompressionPrompts
{
    /// <summary>System instruction sent to the model when compressing a chunk for retrieval.</summary>
    public static string SystemInstruction(string language) =>
        "You compress text without losing information.\r\n"
        + "PRESERVE VERBATIM: every number, percentage, date, year, statistic, benchmark score,\r\n"
        + "accuracy/precision/recall value, table value, named entity, proper noun, technical term, and unit.\r\n"
        + "COMPRESS: prose redundancy, hedging language, anecdotes, citations, footnotes, narrative filler.\r\n"
        + "Keep tables as compact lines with their exact original numbers.\r\n"
        + "Aim for roughly 30-40% of the original length.\r\n"
        + PromptHelpers.LanguageDirective(language);

    /// <summary>User message containing the raw chunk to compress.</summary>
    public static string UserPrompt(string chunk) => chunk;
}
