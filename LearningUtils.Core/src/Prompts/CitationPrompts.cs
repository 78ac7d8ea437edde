/*
 * Builds the two prompts for bibliography generation. The system instruction fixes one style's
 * entry pattern and the numbered-list output format, and the user message lists each source as a
 * numbered block of labelled fields. Both pass the user's custom text through PromptHelpers: the
 * instruction appends it, and the user message adds it after the sources. StyleRules supplies one
 * pattern per style, and any style it does not name falls back to APA 7.
 */
using LearningUtils.Core.Citations;

namespace LearningUtils.Core.Prompts;

/// <summary>Prompt strings for bibliography generation.</summary>
public static class CitationPrompts
{
    /// <summary>
    /// System prompt: the style's rules plus the numbered-list contract the Citations page relies on
    /// (it re-sorts entries by their line-leading "N. "), with the user's custom text appended last.
    /// </summary>
    public static string Instruction(CitationStyle style, string custom) =>
        PromptHelpers.AppendingCustomSystemPrompt(
            $"""
            You write bibliography entries in {CitationStyleInfo.RawValue(style)} style.
            Rules:
            - EXACTLY one entry per source, in the order given, each starting at the beginning of a line with its number: `1. `, `2. `, … (never [1]); a blank line between entries.
            - {StyleRules(style)}
            - Use ONLY the data given for each source. NEVER invent authors, dates, titles, publishers, volumes or pages; leave out what is unknown, as the style does for missing elements.
            - A date is given as YYYY, YYYY-MM or YYYY-MM-DD: cite exactly that much of it.
            - Pasted text: take the title, and any author or date written in it, from the text itself.
            - Use Markdown italics (*…*) only where the style italicises; no other formatting.
            Output ONLY the numbered list — no heading, no introduction, no notes.
            """,
            custom);

    /// <summary>User message: the sources as labelled fields (only the known ones), then the custom instruction.</summary>
    public static string User(CitationStyle style, IReadOnlyList<CitationMetadata> sources, string custom) =>
        $"Write the {CitationStyleInfo.RawValue(style)} bibliography for these {sources.Count} source(s):\n\n"
        + string.Join("\n\n", sources.Select((s, i) => SourceBlock(i + 1, s)))
        + PromptHelpers.AdditionalInstructions(custom);

    /// <summary>
    /// Numbers start at 1 because User passes i + 1, which matches the "1. " numbering the
    /// instruction demands, so entry N answers source N.
    /// </summary>
    private static string SourceBlock(int n, CitationMetadata s)
    {
        // Published is cut to its stored precision, so a Month-precision date is sent as yyyy-MM,
        // and the instruction tells the model to cite exactly that much. Accessed always carries
        // the full day. Any type other than Url is labelled pasted text.
        var fields = new (string Label, string? Value)[]
        {
            ("Type", s.Type == CitationSourceType.Url ? "web page" : "pasted text"),
            ("Title", s.Title),
            ("Authors", s.Authors.Count > 0 ? string.Join("; ", s.Authors) : null),
            ("Site", s.Site),
            ("Published", s.Published is { } d ? d.ToString(s.DatePrecision switch
                { DatePrecision.Year => "yyyy", DatePrecision.Month => "yyyy-MM", _ => "yyyy-MM-dd" }) : null),
            ("URL", s.Url),
            ("Accessed", s.Accessed?.ToString("yyyy-MM-dd")),
            ("Text", s.Excerpt),
            ("Note", s.Note),
        };
        // Fields that are null, empty or whitespace are dropped, so the model sees only known
        // data. For example, a pasted-text source with only an excerpt becomes "Source 2", "Type:
        // pasted text" and "Text: …".
        return $"Source {n}\n" + string.Join("\n", fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).Select(f => $"{f.Label}: {f.Value}"));
    }

    /// <summary>Entry pattern for web sources in each style.</summary>
    private static string StyleRules(CitationStyle style) => style switch
    {
        CitationStyle.Harvard =>
            "Harvard: Surname, I. and Surname, I. (Year) *Title*. Site. Available at: URL (Accessed: D Month YYYY). No date: (no date).",
        CitationStyle.Mla =>
            "MLA 9: Surname, First, and First Surname. \"Title.\" *Site*, D Mon. YYYY, URL. Accessed D Mon. YYYY. Three or more authors: first author, et al. URL without https://.",
        CitationStyle.Chicago =>
            "Chicago 17 bibliography: Surname, First, and First Surname. \"Title.\" *Site*. Month D, YYYY. URL. Give \"Accessed Month D, YYYY.\" only when there is no publication date.",
        CitationStyle.Ieee =>
            "IEEE: I. Surname and I. Surname, \"Title,\" *Site*, Mon. D, YYYY. [Online]. Available: URL (accessed Mon. D, YYYY).",
        CitationStyle.Vancouver =>
            "Vancouver: Surname AB, Surname CD. Title [Internet]. Site; YYYY Mon D [cited YYYY Mon D]. Available from: URL. No italics.",
        _ =>
            "APA 7: Surname, A. A., & Surname, B. B. (YYYY, Month D). *Title*. Site. URL. No date: (n.d.). Up to 20 authors, & before the last.",
    };
}
