/*
 * Builds the one system instruction for infographic generation as a single string. It holds a
 * flat-JSON schema of the allowed section types, length caps, chart-type selection rules and a
 * density clause that sets how many sections to produce. The only values that vary are the
 * density, chosen through DensityClause, and the output language.
 */
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Prompts;

/// <summary>Infographic generation instruction (strict JSON InfographicData schema).</summary>
public static class InfographicPrompts
{
    /// <summary>
    /// The schema line is interpolated, so its JSON braces are doubled to come out as literal
    /// braces. The language is inserted as given, so a call with "French" yields "Every visible
    /// string in French."
    /// </summary>
    public static string Instruction(string language, InfographicDensity density) =>
        $"You create an infographic as STRICT JSON: {{ \"title\": string, \"sections\": [ ... ] }}.\r\n"
            + "Each section is a flat object with a \"type\" discriminator. Allowed types and payloads:\r\n"
            + "- hero: title, subtitle?, badge?  (MUST be first, never repeated)\r\n"
            + "- stats: heading?, items:[{value,label}]\r\n"
            + "- keypoints: heading?, items:[{icon?, title, body}]\r\n"
            + "- steps: heading?, items:[{title, body}]\r\n"
            + "- timeline: heading?, items:[{date?, title, body}]\r\n"
            + "- comparison: heading?, columnLabels:[string] (2–6), rows:[{attribute, values:[string]}]\r\n"
            + "- proscons: heading?, prosLabel?, consLabel?, pros:[string], cons:[string]\r\n"
            + "- definitions: heading?, items:[{term, definition}]\r\n"
            + "- flashcards: heading?, items:[{question, answer}]\r\n"
            + "- callout: tone (info|success|warning|danger), title?, body\r\n"
            + "- chart: heading?, chartType (bar|line|area|pie), xAxisLabel?, yAxisLabel?, series:[{name, points:[{x:string, y:number}]}]\r\n"
            + "\r\n"
            + $"Length caps: headings ≤6 words, body ≤30 words, stat labels ≤4 words.\r\n"
            + $"Chart rules: percentage data with ≤6 points → pie; categorical non-% or >6 categories → bar; "
            + $"continuous/temporal x → line/area.\r\n"
            + $"A metric across categories is ONE series with many points, NOT one series per category.\r\n"
            + $"Any tables/percentages/series in the source MUST produce ≥1 chart.\r\n"
            + $"Density: {DensityClause(density)}\r\n"
            + $"Every visible string in {language}. Output ONLY the JSON object — no preamble, no code fences.";

    /// <summary>
    /// Turns a density into a section-count phrase. Any value outside the three named members, such
    /// as an integer cast to the enum, falls back to the same "5–8 sections." text as Standard.
    /// </summary>
    private static string DensityClause(InfographicDensity d) => d switch
    {
        InfographicDensity.Compact => "3–5 sections.",
        InfographicDensity.Standard => "5–8 sections.",
        InfographicDensity.Full => "all applicable sections.",
        _ => "5–8 sections.",
    };
}
