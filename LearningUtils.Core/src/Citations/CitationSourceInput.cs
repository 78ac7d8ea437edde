using LearningUtils.Core.Persistence;

namespace LearningUtils.Core.Citations;

/// <summary>
/// One input for citation enrichment: either a URL, or text/image data
/// the caller already has in hand.
/// </summary>
public sealed class CitationSourceInput
{
    /// <summary>
    /// The type decides which of the other properties are expected to be filled.
    /// </summary>
    public CitationSourceType Type { get; init; }
    public string Url { get; init; }
    public string Text { get; init; }
    public byte[] ImageData { get; init; }
}
