/*
 * Keeps a notebook's list of chat sessions in step with the repository and decides which session
 * the chat view shows. Each storage call opens its own service scope to get a repository.
 * RefreshAsync then rebuilds the whole list, first creating a session when the notebook has none,
 * so a refresh never leaves the list empty. LoadAsync must run before the commands, because every
 * query uses the notebook id it stores. Setting Selected passes the session id to the chat view
 * model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using System.Collections.ObjectModel;

namespace LearningUtils.ViewModels;

public partial class SessionsViewModel : ObservableObject
{
    public ObservableCollection<SessionItem> Sessions { get; } = new();

    [ObservableProperty]
    private SessionItem? _selected;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ChatViewModel _chat;
    private Guid _notebookId;

    public SessionsViewModel(IServiceScopeFactory scopeFactory,
                             ChatViewModel chat)
    {
        _scopeFactory = scopeFactory;
        _chat = chat;
    }

    /// <summary>
    /// Raised by hand in RefreshAsync, because changes to the collection do not notify this
    /// property; it keeps the last session from being deleted.
    /// </summary>
    public bool CanDelete => Sessions.Count > 1;

    partial void OnSelectedChanged(SessionItem? value)
    {
        // The returned task is not awaited, so loading the chat runs on while selection handling
        // returns. A rebuild re-selecting the session the chat already shows loads nothing, so the
        // turn's unsaved bubbles (errors, stops, stats) stay.
        if (value is not null && value.Id != _chat.SessionId)
            _chat.LoadSessionAsync(value.Id);
    }

    public async Task LoadAsync(Guid notebookId)
    {
        _notebookId = notebookId;
        await RefreshAsync();
        Selected = Sessions.FirstOrDefault();
    }

    /// <summary>
    /// Clearing and re-adding replaces every item, so the old Selected object is no longer in the
    /// list. keepSelected re-selects by id; without it, Selected stays as it was and callers set it
    /// themselves.
    /// </summary>
    private async Task RefreshAsync(Guid? keepSelected = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
        var list = await repo.GetSessionsAsync(_notebookId);
        if (list.Count == 0)
        {
            await repo.CreateSessionAsync(_notebookId);
            list = await repo.GetSessionsAsync(_notebookId);
        }
        Sessions.Clear();
        foreach (var s in list)
        {
            // Runs one count query per session; only the message count is shown.
            var (msgs, _) = await repo.GetSessionCountsAsync(s.Id);
            Sessions.Add(new SessionItem
            {
                Id = s.Id,
                Name = s.Name,
                Subtitle = $"{msgs} msg · {Relative(s.UpdatedAt)}"
            });
        }
        OnPropertyChanged(nameof(CanDelete));
        if (keepSelected is { } id)
            Selected = Sessions.FirstOrDefault(s => s.Id == id);
    }

    [RelayCommand]
    private async Task NewSessionAsync()
    {
        using (var scope = _scopeFactory.CreateScope())
            await scope.ServiceProvider
                       .GetRequiredService<NotebookRepository>()
                       .CreateSessionAsync(_notebookId);
        // The session with the latest CreatedAt is taken to be the one just created.
        var created = await GetNewestAsync();
        await RefreshAsync(created);
    }

    [RelayCommand]
    private async Task DeleteSessionAsync(SessionItem? item)
    {
        // Also checked here, because the command can be invoked whatever the button's state.
        if (item is null || !CanDelete) return;
        using (var scope = _scopeFactory.CreateScope())
            await scope.ServiceProvider
                       .GetRequiredService<NotebookRepository>()
                       .DeleteSessionAsync(item.Id);
        await RefreshAsync();
        Selected = Sessions.FirstOrDefault();
    }

    [RelayCommand]
    private void BeginRenameSession(SessionItem? item)
    {
        if (item is null) return;
        Selected = item;
        // Saved so CancelRename can restore it; this single field serves whichever rename began
        // last.
        _renameOriginal = item.Name;
        item.IsEditing = true;
    }

    public async Task CommitRenameAsync(SessionItem item)
    {
        // Returns when no rename is active, so a second commit, or a commit after a cancel,
        // neither saves nor clears anything.
        if (!item.IsEditing) return;
        item.IsEditing = false;
        // Blank input becomes "Untitled session", and "  Notes " is saved as "Notes".
        var name = string.IsNullOrWhiteSpace(item.Name) ? "Untitled session" : item.Name.Trim();
        item.Name = name;
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<NotebookRepository>()
                   .RenameSessionAsync(item.Id, name);
    }

    public void CancelRename(SessionItem item)
    {
        if (_renameOriginal is not null) item.Name = _renameOriginal;
        item.IsEditing = false;
    }
    private string? _renameOriginal;

    /// <summary>
    /// Re-selects the current id; because the chat already shows that session, OnSelectedChanged
    /// does not reload it.
    /// </summary>
    public async Task RefreshCountsAsync() => await RefreshAsync(Selected?.Id);

    private async Task<Guid> GetNewestAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var all = await scope.ServiceProvider
                             .GetRequiredService<NotebookRepository>()
                             .GetSessionsAsync(_notebookId);
        return all.OrderByDescending(s => s.CreatedAt).First().Id;
    }

    private static string Relative(DateTimeOffset when)
    {
        // For example, 90 minutes gives TotalMinutes 90, which is not under 60, so the next check
        // uses TotalHours 1.5 and returns "1h ago"; spans of seven days or more show the local
        // month and day.
        var span = DateTimeOffset.UtcNow - when;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays}d ago";
        return when.LocalDateTime.ToString("MMM d");
    }
}
