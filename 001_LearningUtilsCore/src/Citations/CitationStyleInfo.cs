namespace LearningUtils.Core.Citations;

public static class CitationStyleInfo
{
    public static IReadOnlyList<CitationStyle> All { get; } = Enum.GetValues<CitationStyle>();
    public static CitationStyle FromRaw(string? raw) => throw new NotImplementedException("Citations: metadata, bibliography generation, styles");
    public static string RawValue(CitationStyle style) => throw new NotImplementedException("Citations: metadata, bibliography generation, styles");
}
