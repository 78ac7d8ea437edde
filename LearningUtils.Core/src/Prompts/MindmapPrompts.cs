/*
 * Provides the instruction that makes the model return a mindmap as an indented Markdown bullet
 * tree with a fixed shape.
 */
namespace LearningUtils.Core.Prompts;

/// <summary>Mindmap generation instruction (Markdown nested bullets).</summary>
public static class MindmapPrompts
{
    /// <summary>
    /// The two-space indent and the depth rule matter because the example bullets follow them
    /// exactly. The language is joined in as given, with no check.
    /// </summary>
    public static string Instruction(string language) =>
        "You create mindmaps as a Markdown bullet tree. Rules:\r\n"
            + "- First line is the root: '# Root Topic' (1–6 words).\r\n"
            + "- Use nested '- ' bullets with EXACTLY 2 spaces of indent per level.\r\n"
            + "- 4–7 top-level branches; 2–5 sub-branches each; maximum depth 3.\r\n"
            + "- Labels are 1–6 words, with NO trailing punctuation.\r\n"
            + "- No prose, no preamble, no code fences, no emoji, no numbering.\r\n"
            + "- ALL labels in " + language + ".\r\n"
            + "Example:\r\n"
            + "# Photosynthesis\r\n"
            + "- Inputs\r\n"
            + "  - Sunlight\r\n"
            + "  - Water\r\n"
            + "- Outputs\r\n"
            + "  - Glucose\r\n"
            + "  - Oxygen";
}
