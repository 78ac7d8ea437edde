/*
 * Every member any section type can use is here and nullable, so one class fits all types and Type
 * decides which are filled. Items stays as raw JSON elements until a typed property is read. Each
 * read deserializes them again with AppJson.Options, so changes made to a returned list are not
 * kept. InfographicData.Parse reads the list matching Type once, so a misshapen item fails there
 * and not later.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Artifacts;

/// <summary>
/// One section of an infographic. The prompt's single <c>items</c> array takes its shape from
/// <see cref="Type"/>; the typed lists read it in that shape and are never null.
/// </summary>
public class InfographicSection
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Badge { get; set; }
    public string? Heading { get; set; }
    public string? Body { get; set; }
    public string? Tone { get; set; }
    /// <summary>
    /// A null or absent items array gives empty typed lists.
    /// </summary>
    public List<JsonElement>? Items { get; set; }
    public List<string>? ColumnLabels { get; set; }
    public List<InfographicRow>? Rows { get; set; }
    public string? ProsLabel { get; set; }
    public string? ConsLabel { get; set; }
    public List<string>? Pros { get; set; }
    public List<string>? Cons { get; set; }
    public string? ChartType { get; set; }
    public string? XAxisLabel { get; set; }
    public string? YAxisLabel { get; set; }
    public List<InfographicSeries>? Series { get; set; }

    [JsonIgnore] public List<InfographicStat> StatItems => ItemsAs<InfographicStat>();
    [JsonIgnore] public List<InfographicKeyPoint> KeyPointItems => ItemsAs<InfographicKeyPoint>();
    [JsonIgnore] public List<InfographicStep> StepItems => ItemsAs<InfographicStep>();
    [JsonIgnore] public List<InfographicTimelineItem> TimelineItems => ItemsAs<InfographicTimelineItem>();
    [JsonIgnore] public List<InfographicDefinition> DefinitionItems => ItemsAs<InfographicDefinition>();
    [JsonIgnore] public List<InfographicFlashcard> FlashcardItems => ItemsAs<InfographicFlashcard>();

    /// <summary>
    /// Elements that are not objects, such as bare strings, are dropped; an object whose fields
    /// have the wrong JSON type throws JsonException.
    /// </summary>
    private List<T> ItemsAs<T>() where T : class =>
        Items?.Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => e.Deserialize<T>(AppJson.Options)).OfType<T>().ToList() ?? new();
}
