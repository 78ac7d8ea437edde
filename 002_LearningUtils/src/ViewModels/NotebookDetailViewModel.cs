using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.ViewModels;

public partial class NotebookDetailViewModel : ObservableObject
{
    public NotebookDetailViewModel(IServiceScopeFactory scopeFactory, ChatViewModel chat)
    {
        Chat = chat;
        Sessions = new SessionsViewModel(scopeFactory, chat);
    }

    public ChatViewModel Chat { get; }
    public SessionsViewModel Sessions { get; }

    public Task LoadAsync(Guid notebookId) => throw new NotImplementedException("Notebook screens: list, detail, sessions, chat, sources, artifacts, transform");
}
