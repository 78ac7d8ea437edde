namespace LearningUtils.Core.Artifacts;

/// <summary>The root of an infographic: <c>{ title, sections }</c>.</summary>
public class InfographicData
{
    public string Title { get; set; } = "";
    public List<InfographicSection> Sections { get; set; } = new();
}
