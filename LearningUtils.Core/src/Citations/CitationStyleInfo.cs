namespace LearningUtils.Core.Citations;

/// <summary>
/// The style list shown in the picker and the display names stored in preferences.json.
/// </summary>
public static class CitationStyleInfo
{
    public static IReadOnlyList<CitationStyle> All { get; } = Enum.GetValues<CitationStyle>();

    /// <summary>Null or an unknown name gives Apa.</summary>
    public static CitationStyle FromRaw(string? raw) =>
        All.FirstOrDefault(s => string.Equals(RawValue(s), raw?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string RawValue(CitationStyle style) => style switch
    {
        CitationStyle.Harvard => "Harvard",
        CitationStyle.Mla => "MLA 9",
        CitationStyle.Chicago => "Chicago 17",
        CitationStyle.Ieee => "IEEE",
        CitationStyle.Vancouver => "Vancouver",
        _ => "APA 7",
    };
}
