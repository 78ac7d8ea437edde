namespace LearningUtils.Core.Prompts;

/// <summary>
/// LLM instruction strings for building a document's table of contents: section summaries,
/// table titles and chunk segmentation. Every member is a pure string — no service
/// dependency, no IO.
/// </summary>
public static class TocPrompts
{
    /// <summary>
    /// Instructions for the LLM when summarising document sections. The model returns a JSON
    /// array of <c>{i, summary}</c> objects and must say explicitly when a section holds
    /// results, a table or metrics.
    /// </summary>
    public const string SummariseSectionsInstruction =
        "You summarise document sections. For each numbered section, write a 1–2 sentence summary " +
        "of WHAT IT COVERS. Do not invent content. If a section contains RESULTS, a TABLE, or metrics, " +
        "say so explicitly. Output ONLY a JSON array like [{\"i\":0,\"summary\":\"…\"}, …]. No preamble, no code fences.";

    /// <summary>
    /// Instructions for generating concise human-readable titles for each extracted table.
    /// The model returns a JSON array of <c>{i, title}</c> objects.
    /// </summary>
    public const string TableTitlesInstruction =
        "You title tables. For each numbered table, write ONE concise title (≤18 words) capturing what " +
        "it shows, its key variables/metrics, and the method/topic. Base it on the caption, section, and " +
        "contents — do NOT invent numbers. Output ONLY a JSON array like [{\"i\":0,\"title\":\"…\"}, …]. " +
        "No preamble, no code fences.";

    /// <summary>
    /// Instructions for the LLM segmentation pass — merge consecutive chunks
    /// (0..<paramref name="maxIndex"/>) into 3–8 topical sections without gaps or overlaps.
    /// Output is a strict JSON array.
    /// </summary>
    public static string SegmentChunksInstruction(int maxIndex) =>
        $"You group consecutive document chunks (indices 0..{maxIndex}) into 3–8 topical sections. " +
        "Sections must be contiguous and in order, covering every chunk with NO gaps or overlaps. " +
        "Output ONLY a JSON array like [{\"title\":\"…\",\"summary\":\"…\",\"startChunk\":0,\"endChunk\":2}, …]. " +
        "No preamble, no code fences.";
}
