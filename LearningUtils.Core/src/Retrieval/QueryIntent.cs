using System.Text;
using System.Text.Json.Serialization;

namespace LearningUtils.Core.Retrieval;

/// <summary>How much of a whole notebook a question needs.</summary>
public enum QueryDepth
{
    /// <summary>"in brief", "give an overview of … briefly" — answerable from a handful of
    /// passages; a broad scan is wasted work.</summary>
    Brief,
    /// <summary>A normal, scoped question; the default retrieval surface.</summary>
    Standard,
    /// <summary>"an overview", "summarize the whole report/document" — genuinely enumerative;
    /// needs wide coverage of the source, not 4–8 chunks.</summary>
    Deep,
}

/// <summary>
/// The shape of a chat question, as the chat pipeline acts on it: which retrieval path to
/// take (<see cref="Kind"/>, <see cref="RetrievalTopK"/>, <see cref="RoutingMode"/>), how wide a
/// whole-document sweep to allow (<see cref="ExpandCap"/>), how long an answer to aim for and
/// the response shape (<see cref="Depth"/>, <see cref="Format"/>), and whether the question is
/// several questions in one (<see cref="SubQuestions"/>). <see cref="PromptGuidance"/> turns all
/// of this into answer-writing guidance for the model.
/// </summary>
public class QueryIntent
{
    /// <summary>
    /// What kind of answer the question wants (definition, explanation, factoid, overview…).
    /// Defaults to <see cref="QueryKind.Other"/>.
    /// </summary>
    public QueryKind Kind { get; set; } = QueryKind.Other;

    /// <summary>
    /// Answer depth requested: <see cref="QueryDepth.Brief"/> (concise), the
    /// <see cref="QueryDepth.Standard"/> baseline, or <see cref="QueryDepth.Deep"/> (thorough).
    /// Combined with <see cref="Kind"/> to size retrieval in <see cref="RetrievalTopK"/>.
    /// </summary>
    public QueryDepth Depth { get; set; } = QueryDepth.Standard;

    /// <summary>
    /// Preferred answer shape (prose, bullets, steps or table). Only
    /// <see cref="PromptGuidance"/> reads it — retrieval never looks at format.
    /// </summary>
    public QueryFormat Format { get; set; }

    /// <summary>
    /// The question's own sub-questions, in the order the user asked them, when it asks more
    /// than one distinct thing; null for an ordinary single-part question.
    /// <see cref="PromptGuidance"/> turns this list into an explicit "answer EVERY part, in
    /// order" block, so the answer covers each question instead of only the first one.
    /// </summary>
    public List<string>? SubQuestions { get; set; }

    /// <summary>Shared baseline — <see cref="QueryKind.Other"/>, <see cref="QueryDepth.Standard"/>,
    /// default format and no sub-questions.</summary>
    public static QueryIntent Default => new();

    /// <summary>True when the question was split into more than one part (see
    /// <see cref="SubQuestions"/>). One-element lists don't count.</summary>
    [JsonIgnore] public bool IsCompound => SubQuestions is { Count: > 1 };

    /// <summary>
    /// How many source chunks retrieval should return — e.g. <c>factoid</c> pins to a tight 4
    /// (low noise for a "who/what/when" lookup), while broad kinds (<c>comparison</c>,
    /// <c>overview</c>…) get at least 12 to cover more ground. Hard-capped at <c>14</c>
    /// regardless of kind or depth.
    /// </summary>
    [JsonIgnore]
    public int RetrievalTopK
    {
        get
        {
            // Factoid pins low: a tight, precise lookup wants few chunks — more would be noise.
            if (Kind == QueryKind.Factoid)
            {
                // Factoid returns before depth is read, so even a Deep factoid gets only 4 chunks.
                return 4;
            }

            // An unrecognised depth value is sized like Standard.
            var baseline = Depth switch
            {
                QueryDepth.Brief => 5,
                QueryDepth.Standard => 8,
                QueryDepth.Deep => 12,
                _ => 8,
            };

            var broad = Kind is QueryKind.Comparison or QueryKind.Enumeration or QueryKind.Summary or QueryKind.Overview;
            // Worked numbers: Standard/Other gives max(8, 0) = 8, Brief/Comparison gives max(5,
            // 12) = 12, and Deep/Overview gives 12. A broad kind lifts a shallow depth, but it
            // never lowers a deeper one.
            return Math.Min(14, Math.Max(baseline, broad ? 12 : 0));
        }
    }

    /// <summary>
    /// Max chapter-context characters per chunk during document expansion — wider when the
    /// question warrants it. Deep questions and comparison/enumeration/summary kinds get the
    /// widest window (<c>6000</c>); everything else keeps the baseline <c>4000</c>.
    /// </summary>
    [JsonIgnore]
    public int ExpandCap
    {
        get
        {
            // Overview is not in the wide kind list, so an overview gets 6000 only when its depth
            // is Deep.
            var wide = Depth == QueryDepth.Deep
                       || Kind is QueryKind.Comparison or QueryKind.Enumeration or QueryKind.Summary;
            return wide ? 6000 : 4000;
        }
    }

    /// <summary>
    /// Which retrieval path serves this question. Checked in order: a compound (multi-part)
    /// question always routes to <see cref="RoutingMode.SectionFirst"/>, so every part gets
    /// chapter context; a factoid routes to <see cref="RoutingMode.ChunkFirst"/>; an
    /// <see cref="QueryKind.Other"/> question that isn't deep is also ChunkFirst; everything
    /// else falls back to <see cref="RoutingMode.SectionFirst"/>.
    /// </summary>
    [JsonIgnore]
    public RoutingMode RoutingMode
    {
        get
        {
            // Compound is checked first, so a multi-part factoid still goes SectionFirst and not
            // ChunkFirst.
            if (IsCompound)
            {
                return RoutingMode.SectionFirst;
            }

            if (Kind == QueryKind.Factoid)
            {
                return RoutingMode.ChunkFirst;
            }

            // A Deep Other question skips this branch and falls through to SectionFirst.
            if (Kind == QueryKind.Other && Depth != QueryDepth.Deep)
            {
                return RoutingMode.ChunkFirst;
            }

            return RoutingMode.SectionFirst;
        }
    }

    /// <summary>
    /// Answer-writing guidance for the model: the numbered parts of a compound question, then
    /// a depth line, an optional focus line for the kind, and a format line.
    /// </summary>
    [JsonIgnore]
    public string PromptGuidance
    {
        get
        {
            var guidance = new StringBuilder();
            // The null test repeats what IsCompound already proves; it lets the compiler treat
            // SubQuestions as non-null in the loop.
            if (IsCompound && SubQuestions != null)
            {
                guidance.AppendLine("MULTI-PART QUESTION — Answer EVERY part, in order:");
                for (var i = 0; i < SubQuestions.Count; i++)
                {
                    guidance.AppendLine($"  {i + 1}. {SubQuestions[i]}");
                }
            }

            // Depth is always emitted; an unknown depth gets the Standard wording minus "names and
            // numbers".
            guidance.AppendLine(Depth switch
            {
                QueryDepth.Brief => "DEPTH: Answer concisely but completely in a short paragraph — state what the sources actually say, with the key specifics. Do not merely point to where the topic is mentioned.",
                QueryDepth.Standard => "DEPTH: Give a complete answer: state it directly, then develop it with the specific supporting details, names and numbers from the sources.",
                QueryDepth.Deep => "DEPTH: Lead with a one-sentence direct answer, then ELABORATE across several developed paragraphs, drawing only on the sources.",
                _ => "DEPTH: Give a complete answer: state it directly, then develop it with the specific supporting details from the sources.",
            });

            string? focus = Kind switch
            {
                QueryKind.Definition => "FOCUS: Define the term precisely, then situate it (category, purpose) using the sources.",
                QueryKind.Explanation or QueryKind.Reasoning => "FOCUS: Make the causal chain / mechanism explicit, step by step, from the sources.",
                QueryKind.HowTo => "FOCUS: Give the actionable procedure in order, with the concrete steps from the sources.",
                QueryKind.Comparison => "FOCUS: Address each item on the same dimensions, side by side.",
                QueryKind.Enumeration => "FOCUS: Extract every relevant item; be exhaustive and list them.",
                QueryKind.Overview => "FOCUS: Give a comprehensive overview of the ENTIRE notebook; walk through its main sections IN ORDER.",
                QueryKind.Factoid => "FOCUS: Report the specific name / number / date asked for, nothing more.",
                _ => null,
            };
            if (focus != null)
            {
                guidance.AppendLine(focus);
            }

            // Append, not AppendLine, so the guidance ends without a trailing newline; callers add
            // their own.
            guidance.Append(Format switch
            {
                QueryFormat.Prose => "FORMAT: Write in connected prose paragraphs.",
                QueryFormat.Bullets => "FORMAT: Use a short bulleted list; one item per point.",
                QueryFormat.Steps => "FORMAT: Use a numbered step-by-step list in order.",
                QueryFormat.Table => "FORMAT: Present the answer as a GitHub-Markdown table, organising the relevant facts into rows and columns yourself (e.g. one column for the item, one for its description/details). The table is the OUTPUT format — NEVER refuse just because the sources, or a previous answer, aren't already in table form. If the sources do contain a directly relevant table, reproduce it, preserving its headers and numbers exactly.",
                _ => "FORMAT: Write in connected prose paragraphs.",
            });

            return guidance.ToString();
        }
    }
}
