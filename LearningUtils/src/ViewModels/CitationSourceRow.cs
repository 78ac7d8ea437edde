/*
 * Holds one citation source being entered as a URL or as text, raising change notifications for
 * the derived flags the view binds to, and converts the row to a CitationSourceInput.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LearningUtils.Core.Citations;

namespace LearningUtils.ViewModels;

/// <summary>
/// Editable row backing one input in the new-entry sheet. Stable Id drives WPF
/// item identity so adding a row mid-typing doesn't re-render every TextBox.
/// </summary>
public partial class CitationSourceRow : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();

    [ObservableProperty] private CitationSourceType _type;
    [ObservableProperty] private string _urlString = "";
    [ObservableProperty] private string _textContent = "";

    public CitationSourceType[] TypeOptions { get; } =
        [CitationSourceType.Url, CitationSourceType.Text];

    public bool IsUrl => Type == CitationSourceType.Url;
    public bool IsText => Type == CitationSourceType.Text;

    /// <summary>
    /// Only the field for the current type counts, so a URL row with text filled in is still empty.
    /// Any other type counts as empty.
    /// </summary>
    public bool IsEmpty => Type switch
    {
        CitationSourceType.Url => string.IsNullOrWhiteSpace(UrlString),
        CitationSourceType.Text => string.IsNullOrWhiteSpace(TextContent),
        _ => true
    };

    /// <summary>
    /// Both fields are copied whatever the type, so a row switched from URL to text keeps its URL
    /// in the output.
    /// </summary>
    public CitationSourceInput ToInput() => new()
    {
        Type = Type,
        Url = UrlString,
        Text = TextContent
    };

    /// <summary>
    /// These derived properties have no generated notifications, so each one is raised here by
    /// hand.
    /// </summary>
    partial void OnTypeChanged(CitationSourceType value)
    {
        OnPropertyChanged(nameof(IsUrl));
        OnPropertyChanged(nameof(IsText));
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnUrlStringChanged(string value) => OnPropertyChanged(nameof(IsEmpty));
    partial void OnTextContentChanged(string value) => OnPropertyChanged(nameof(IsEmpty));
}
