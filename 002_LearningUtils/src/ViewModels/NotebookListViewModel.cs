using CommunityToolkit.Mvvm.ComponentModel;

namespace LearningUtils.ViewModels;

public partial class NotebookListViewModel : ObservableObject
{
    public Task RefreshAsync() => throw new NotImplementedException("Notebook screens: list, detail, sessions, chat, sources, artifacts, transform");
}
