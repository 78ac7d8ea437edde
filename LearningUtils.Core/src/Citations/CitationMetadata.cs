namespace LearningUtils.Core.Citations;

/// <summary>
/// What is known about one source; blank members are simply unknown and must not be guessed.
/// </summary>
public sealed record CitationMetadata
{
    public CitationSourceType Type { get; init; }
    public string? Title { get; init; }
    public IReadOnlyList<string> Authors { get; init; } = [];
    /// <summary>Site, journal or publisher.</summary>
    public string? Site { get; init; }
    /// <summary>Only the parts named by <see cref="DatePrecision"/> are meaningful.</summary>
    public DateOnly? Published { get; init; }
    public DatePrecision DatePrecision { get; init; }
    public string? Url { get; init; }
    public DateOnly? Accessed { get; init; }
    /// <summary>The opening of a pasted text, so the model can spot authors or dates written in it.</summary>
    public string? Excerpt { get; init; }
    /// <summary>Why the metadata is incomplete, e.g. the page could not be fetched.</summary>
    public string? Note { get; init; }
}
