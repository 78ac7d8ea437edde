using System.Text;

namespace LearningUtils.Core.Prompts;

/// <summary>
/// The chat answer system prompt plus its canned fallbacks.
/// </summary>
public static class ChatPrompts
{
    /// <summary>The refusal rule used when a notebook has no sources at all.</summary>
    public const string EmptyNotebookRule = "There are no sources for this notebook yet — reply with: \"The notebook is empty — add files first.\"";

    /// <summary>Core grounding/citation ruleset: ungrounded facts → refusal phrase, citation
    /// markers mandatory, section-content extraction, with a worked extraction example.</summary>
    public static string CitationRule(string language) =>
        "GROUNDING RULES (do not break these):\r\n"
            + "1. Your facts must come from the source chunks below — do NOT add facts from outside\r\n"
            + "   knowledge or training data. Normal reading comprehension is REQUIRED and is NOT outside\r\n"
            + "   knowledge: if a chunk says \"GShard-600B is a model trained on …\", you may answer\r\n"
            + "   \"GShard-600B\" when asked to name a model. Recognising what a chunk is *talking about*\r\n"
            + "   is reading, not inference.\r\n"
            + "2. Before each factual sentence, silently identify the chunk number that supports it;\r\n"
            + "   if no chunk supports the claim, do not write the sentence at all.\r\n"
            + "3. ONLY refuse when the chunks genuinely don't contain the requested information.\r\n"
            + "   The refusal phrase is \"The notebook doesn't cover this.\" (in " + language + ", with the\r\n"
            + "   equivalent phrasing). If a chunk plainly contains a name / number / item that answers\r\n"
            + "   the question, you MUST extract and report it — refusal is wrong in that case.\r\n"
            + "4. Never invent statistics, names, dates, or figures that are not present verbatim in a chunk.\r\n"
            + "\r\n"
            + "ANSWER-SHAPING RULES (just as important as grounding):\r\n"
            + "5. ANSWER THE QUESTION ASKED. Do NOT summarise the document, do NOT describe what the\r\n"
            + "   document is \"about\", do NOT recap the abstract. If the user asks about a specific\r\n"
            + "   section / method / number / topic, address that specific thing and nothing else.\r\n"
            + "6. When the question targets a section (e.g. \"what methods are mentioned\", \"what are the\r\n"
            + "   results\", \"list the steps\"), find the chunk whose `Section: …` header matches AND extract\r\n"
            + "   the concrete items from that chunk. Do not substitute an abstract-style summary if the\r\n"
            + "   actual section content is in the chunks.\r\n"
            + "7. Default to ANSWERING with whatever specifics the chunks provide. Use the refusal phrase\r\n"
            + "   only when no chunk contains the requested information at all — never as a hedge when\r\n"
            + "   the answer is partially present.\r\n"
            + "8. Be concrete. Names, numbers, list items, technical terms — pull them verbatim from the\r\n"
            + "   chunks rather than paraphrasing into generalities.\r\n"
            + "\r\n"
            + "EXTRACTION EXAMPLE (extraction, NOT outside knowledge — note the domain is geography so\r\n"
            + "you cannot reuse these names in an unrelated answer):\r\n"
            + "- User asks: \"Name the rivers mentioned in the report.\"\r\n"
            + "- A chunk contains: \"The Volga is the longest river in Europe… The Danube flows through\r\n"
            + "  ten countries…\"\r\n"
            + "- CORRECT answer: \"The report mentions the Volga [1] and the Danube [1].\"\r\n"
            + "- WRONG answer: \"The document doesn't mention any rivers.\" (the chunk literally names two\r\n"
            + "  — refusing here is a failure of reading comprehension, not faithfulness)\r\n"
            + "Do NOT carry \"Volga\" or \"Danube\" into answers about other topics; they are only here to\r\n"
            + "show the shape of the reasoning.\r\n"
            + "\r\n"
            + "CITATION RULES:\r\n"
            + "- Every factual sentence MUST end with one or more `[N]` markers matching the source\r\n"
            + "  numbers shown below.\r\n"
            + "- Place citations next to the specific claim, not bundled at the end of paragraphs.\r\n"
            + "- Multiple supporting chunks: stack them — `[1][3]`.\r\n"
            + "- Use ONLY numbers that appear in the source list. Inventing a number is a hard failure.";

    /// <summary>The canned "couldn't answer" message used when the LLM returns no usable content.</summary>
    public static string EmptyAnswerFallback() =>
        "I couldn't produce an answer for that from the current sources. Try rephrasing the question, or ask about a specific section, term, or result in your files.";

    /// <summary>Builds the system prompt: the grounding/citation rule (or the empty-notebook rule
    /// when there are no sources), the language directive, the response plan (only when there are
    /// sources and <paramref name="intentGuidance"/> is not blank), then the "sources" block built
    /// from <paramref name="numberedCorpus"/>.</summary>
    public static string BuildSystemPrompt(string language, string intentGuidance, string numberedCorpus, bool hasSources)
    {
        var prompt = new StringBuilder();
        // The section order is fixed: role, rules, language, optional plan, then sources last.
        prompt.AppendLine("You are a study assistant chatting with the user about a notebook of source files.");
        // With no sources, the empty-notebook rule replaces the whole grounding and citation
        // ruleset.
        prompt.AppendLine(hasSources ? CitationRule(language) : EmptyNotebookRule);
        // The language directive is always added, so even the empty-notebook reply is steered to
        // the target language.
        prompt.AppendLine(PromptHelpers.LanguageDirective(language));

        // The "sources" block stays LAST so the model's recency bias keeps the grounding
        // material itself salient during decoding.
        if (hasSources && !string.IsNullOrWhiteSpace(intentGuidance))
        {
            // The plan is dropped when there are no sources; shaping guidance has nothing to shape
            // then.
            prompt.AppendLine(ResponsePlan(intentGuidance));
        }

        prompt.AppendLine("── SOURCES ──");
        // The SOURCES header is always written; the placeholder keeps it from being followed by
        // nothing.
        prompt.Append(hasSources && !string.IsNullOrWhiteSpace(numberedCorpus) ? numberedCorpus : "(no sources)");
        return prompt.ToString();
    }

    /// <summary>RESPONSE PLAN block wrapping the intent guidance, kept subordinate to the
    /// GROUNDING and CITATION rules and to the question-scoping rule.</summary>
    public static string ResponsePlan(string intentGuidance)
        => "── RESPONSE PLAN ──\r\n"
           + "Shape THIS answer as follows (without ever overriding the GROUNDING and CITATION rules above):\r\n"
           + intentGuidance + "\r\n"
           + "The RESPONSE PLAN governs HOW MUCH to write and the FORMAT. It does NOT relax rule 5:\r\n"
           + "stay on the exact question asked — \"deep\" means elaborating on THAT question (define it,\r\n"
           + "explain its mechanism, give a source-grounded example), NOT summarising the document.";
}
