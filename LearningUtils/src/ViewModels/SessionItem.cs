using CommunityToolkit.Mvvm.ComponentModel;

namespace LearningUtils.ViewModels;

/// <summary>One row of the session list, renamed inline.</summary>
public partial class SessionItem : ObservableObject
{
    public Guid Id { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private bool _isEditing;
}
