/*
 * Shows the stored notebooks as tiles and handles creating, opening, editing and deleting them.
 * Each command that touches the database creates its own scope and NotebookRepository. Edit and
 * delete finish by calling RefreshAsync, which rebuilds the tiles from ListAsync. Create and open
 * hand control to AppNavigation instead of refreshing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.Persistence;
using LearningUtils.Pages;
using LearningUtils.Services;
using LearningUtils.Theming;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.ViewModels;

public partial class NotebookListViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppNavigation _navigation;

    public ObservableCollection<NotebookTile> Notebooks { get; } = [];

    public NotebookListViewModel(IServiceScopeFactory scopeFactory, AppNavigation navigation)
    {
        _scopeFactory = scopeFactory;
        _navigation = navigation;
    }

    public async Task RefreshAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var list = await scope.ServiceProvider.GetRequiredService<NotebookRepository>().ListAsync();
        // Cleared only after the query returns, so the old tiles stay visible while it runs.
        Notebooks.Clear();
        // The subtitle uses the local date: day without a leading zero, abbreviated month name and
        // four-digit year.
        foreach (var n in list)
            Notebooks.Add(new NotebookTile(n.Id, n.Name, NotebookVisuals.Icon(n.Icon, n.Id),
                NotebookVisuals.AccentBrush(n.AccentColorIndex, n.Id), $"Updated {n.UpdatedAt.LocalDateTime:d MMM yyyy}"));
    }

    [RelayCommand]
    private async Task NewNotebookAsync()
    {
        var name = await InputDialog.ShowAsync("New notebook", "Name", "");
        // A cancelled dialog or a blank name creates nothing; otherwise the name is stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        using var scope = _scopeFactory.CreateScope();
        var notebook = await scope.ServiceProvider.GetRequiredService<NotebookRepository>().CreateAsync(name.Trim());
        // A new notebook is empty, so its page opens straight into adding sources.
        _navigation.OpenNotebook(notebook.Id, typeof(NotebookDetailPage), promptAddSources: true);
    }

    [RelayCommand]
    private void Open(NotebookTile? tile)
    {
        // A null tile does nothing.
        if (tile is not null) _navigation.OpenNotebook(tile.Id, typeof(NotebookDetailPage));
    }

    [RelayCommand]
    private async Task EditAsync(NotebookTile? tile)
    {
        if (tile is null) return;
        using var scope = _scopeFactory.CreateScope();
        // One repository (one context) loads and saves, so TouchAsync writes the edited entity.
        var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
        // A notebook removed since the list was loaded is skipped silently, without opening the
        // dialog.
        if (await repo.GetAsync(tile.Id) is not { } notebook) return;
        var dialog = new NotebookEditDialog(notebook.Name, notebook.Icon, NotebookVisuals.AccentIndex(notebook.AccentColorIndex, notebook.Id))
        {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;
        // An empty name keeps the old one, and a null icon or accent from the dialog keeps the
        // stored value.
        if (dialog.NotebookName.Length > 0) notebook.Name = dialog.NotebookName;
        notebook.Icon = dialog.IconKey ?? notebook.Icon;
        notebook.AccentColorIndex = dialog.AccentIndex ?? notebook.AccentColorIndex;
        // Saved before the refresh, so the rebuilt tiles show the edits.
        await repo.TouchAsync(notebook);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(NotebookTile? tile)
    {
        if (tile is null) return;
        // Anything other than Yes, including closing the box, cancels the delete.
        if (MessageBox.Show($"Delete \"{tile.Name}\" with its sources, sessions and artifacts?", "Delete notebook",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // This scope is disposed before RefreshAsync opens its own.
        using (var scope = _scopeFactory.CreateScope())
            await scope.ServiceProvider.GetRequiredService<NotebookRepository>().DeleteAsync(tile.Id);
        await RefreshAsync();
    }
}
