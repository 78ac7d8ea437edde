namespace LearningUtils.Core.Models;

/// <summary>
/// Kind labels for the typed artifacts a document can carry.
/// Stored as plain strings. A closed string set: this class is the single registry of
/// recognised values.
/// </summary>
public static class ArtifactKinds
{
    /// <summary>
    /// Kinds are stored as plain strings, so changing a literal here orphans any artifact already
    /// saved under the old value.
    /// </summary>
    public const string Mindmap = "mindmap";
    public const string Infographic = "infographic";

    /// <summary>
    /// A study-aid question set generated for the whole document.
    /// </summary>
    public const string Quiz = "quiz";

    /// <summary>
    /// The document-summary view.
    /// </summary>
    public const string Summary = "summary";
}
