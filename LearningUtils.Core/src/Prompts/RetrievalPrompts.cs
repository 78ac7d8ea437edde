namespace LearningUtils.Core.Prompts;

/// <summary>
/// System-message strings used by retrieval: intent classification, query rewriting, HyDE
/// and reranking. Every member is a pure string — no service dependency, no IO.
/// </summary>
public static class RetrievalPrompts
{
    /// <summary>
    /// Classifier system prompt that tags a study question with its shape. Output must be a
    /// bare JSON object — no preamble, no code fences.
    /// </summary>
    public const string IntentClassifierInstruction =
        "You tag a study question with its shape. Output ONLY a JSON object with these keys:\n" +
        "\"kind\" (definition|explanation|howto|comparison|enumeration|factoid|summary|reasoning|overview|other),\n" +
        "\"depth\" (brief|standard|deep — an overview MUST be deep),\n" +
        "\"format\" (prose|bullets|steps|table),\n" +
        "\"parts\" (array of sub-questions when the question asks several distinct things; else []).\n" +
        "Example: {\"kind\":\"explanation\",\"depth\":\"deep\",\"format\":\"prose\",\"parts\":[]}\n" +
        "No preamble, no code fences — just the JSON object.";

    /// <summary>
    /// Asks the model to resolve pronouns/references via conversation history into a
    /// standalone search query (under 25 words, user's language, no translation). Output is
    /// the bare query — no preamble, no quotes.
    /// </summary>
    public const string QueryRewriteInstruction =
        "Rewrite the user's latest message as a standalone search query, resolving pronouns and " +
        "references using the conversation. Match the user's language — do NOT translate. " +
        "Keep it under 25 words. Output ONLY the query, with no preamble or quotes.";

    /// <summary>
    /// HyDE directive: ask the model to write a hypothetical answer passage (1–3 sentences)
    /// to help retrieval by resembling corpus vocabulary. Factual accuracy does NOT matter —
    /// this text is fed to a search engine, not shown to the user.
    /// </summary>
    public const string HydeInstruction =
        "Write a short hypothetical answer (1–3 sentences) to the question, using the terminology " +
        "a study document on this topic would use. Factual accuracy does NOT matter — this text is " +
        "fed to a search engine, not shown to the user. Match the question's language. Output only the passage.";

    /// <summary>
    /// Relevance prompt: given a numbered list of candidate chunks, return the
    /// <paramref name="keepTop"/> most relevant indices as a JSON array (e.g. <c>[4, 0, 7]</c>),
    /// most relevant first. No explanations, no code fences.
    /// </summary>
    public static string RerankInstruction(int keepTop) =>
        $"You score candidate source chunks for relevance to the question. Return ONLY a JSON array of " +
        $"the {keepTop} most relevant candidate indices, most relevant first, e.g. [4, 0, 7]. " +
        $"Use only indices that appear in the list. No explanations, no code fences.";
}
