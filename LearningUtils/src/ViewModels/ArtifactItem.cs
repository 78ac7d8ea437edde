/*
 * One entry in the artifact strip: a fixed id, kind and badge, a notebook id, and a name and new
 * flag whose generated properties notify the UI when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LearningUtils.ViewModels;

public partial class ArtifactItem : ObservableObject
{
    public ArtifactItem(Guid id, string kind, string name, string? badge) { Id = id; Kind = kind; _name = name; Badge = badge; }

    /// <summary>A content-free placeholder shown in the strip while its artifact generates.</summary>
    public static ArtifactItem Generating(string kind, Guid notebookId) =>
        new(Guid.NewGuid(), kind, "Generating…", null) { IsGenerating = true, NotebookId = notebookId };

    public Guid Id { get; }
    public string Kind { get; }
    public string? Badge { get; }
    /// <summary>
    /// This flag can only be set at construction, as Generating does for placeholders.
    /// </summary>
    public bool IsGenerating { get; init; }
    public Guid NotebookId { get; set; }
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isNew;
}
