using System.Text.Json;
using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Artifacts;

/// <summary>The root of an infographic: <c>{ title, sections }</c>.</summary>
public class InfographicData
{
    public string Title { get; set; } = "";
    public List<InfographicSection> Sections { get; set; } = new();

    /// <summary>Reads the model's JSON; text around the object, such as code fences, is ignored.</summary>
    public static InfographicData Parse(string json)
    {
        var data = ModelReplyJson.Read<InfographicData>(json, '{', '}') ?? throw new FormatException("The model's infographic is not valid JSON.");
        try
        {
            // The typed lists are read here once, so items of the wrong shape fail now and not in the viewer.
            foreach (var s in data.Sections)
                _ = (s.Type ?? "").ToLowerInvariant() switch
                {
                    "stats" => s.StatItems.Count, "keypoints" => s.KeyPointItems.Count, "steps" => s.StepItems.Count,
                    "timeline" => s.TimelineItems.Count, "definitions" => s.DefinitionItems.Count, "flashcards" => s.FlashcardItems.Count, _ => 0
                };
        }
        catch (JsonException ex) { throw new FormatException("The model's infographic items do not fit their section types: " + ex.Message, ex); }
        return data.Sections.Count > 0 ? data : throw new FormatException("The infographic has no sections.");
    }
}
