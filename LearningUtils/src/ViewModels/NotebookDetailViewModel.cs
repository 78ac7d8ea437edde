using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.Artifacts;
using LearningUtils.Core.Ingestion;
using LearningUtils.Core.Ingestion.Extractors;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Services;
using LearningUtils.Theming;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace LearningUtils.ViewModels;

public partial class NotebookDetailViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppNavigation _navigation;
    private Guid _notebookId;

    public NotebookDetailViewModel(IServiceScopeFactory scopeFactory, ChatViewModel chat, AppNavigation navigation)
    {
        _scopeFactory = scopeFactory;
        _navigation = navigation;
        Chat = chat;
        Sessions = new SessionsViewModel(scopeFactory, chat);
        Sessions.PropertyChanged += OnSessionsChanged;
    }

    public ChatViewModel Chat { get; }
    public SessionsViewModel Sessions { get; }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private SymbolRegular _icon;
    [ObservableProperty] private Brush? _accent;

    /// <summary>The notebook's sources with their ingestion status.</summary>
    public ObservableCollection<FileItem> Files { get; } = [];
    [ObservableProperty] private string _sourceUrl = "";

    /// <summary>Options for the next generated artifact, bound straight to the view.</summary>
    public ArtifactOptions Options { get; } = new();
    public InfographicDensity[] Densities { get; } = Enum.GetValues<InfographicDensity>();
    public QuizDifficulty[] Difficulties { get; } = Enum.GetValues<QuizDifficulty>();
    public SummaryLength[] SummaryLengths { get; } = Enum.GetValues<SummaryLength>();
    public SummaryStyle[] SummaryStyles { get; } = Enum.GetValues<SummaryStyle>();
    [ObservableProperty] private string _artifactStatus = "";

    /// <summary>Translate / rewrite / reformat over the selected session's notebook.</summary>
    [ObservableProperty] private TransformViewModel? _transform;

    public async Task LoadAsync(Guid notebookId)
    {
        _notebookId = notebookId;
        // Re-subscribed on every load and dropped in Detach: Chat is a singleton that outlives this page.
        Chat.TurnCompleted -= OnTurnCompleted;
        Chat.TurnCompleted += OnTurnCompleted;
        using (var scope = _scopeFactory.CreateScope())
        {
            var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
            // Before the sessions load: that creates a session when none exists, after which the
            // migration no longer moves anything.
            await repo.MigrateLegacyMessagesAsync(notebookId);
            if (await repo.GetAsync(notebookId) is { } notebook)
            {
                Name = notebook.Name;
                Icon = NotebookVisuals.Icon(notebook.Icon, notebook.Id);
                Accent = NotebookVisuals.AccentBrush(notebook.AccentColorIndex, notebook.Id);
            }
            Files.Clear();
            foreach (var f in await repo.GetFilesAsync(notebookId)) Files.Add(ReadyRow(f));
        }
        await Sessions.LoadAsync(notebookId);
        if (_navigation.PromptAddSources)
        {
            _navigation.PromptAddSources = false;
            await AddFilesAsync();
        }
    }

    /// <summary>Unhooks this page's view model from the singleton chat.</summary>
    public void Detach() => Chat.TurnCompleted -= OnTurnCompleted;

    // A turn adds messages and may rename a "New session", so the list is rebuilt.
    private async void OnTurnCompleted() => await Sessions.RefreshCountsAsync();

    private void OnSessionsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Counts refreshes re-select the same session; only a different one gets a fresh transform.
        if (e.PropertyName == nameof(SessionsViewModel.Selected) && Sessions.Selected is { } s
            && s.Id != _transformSessionId)
        {
            _transformSessionId = s.Id;
            Transform = new TransformViewModel(_scopeFactory, s.Id);
        }
    }
    private Guid? _transformSessionId;

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        IEnumerable<string> extensions;
        using (var scope = _scopeFactory.CreateScope())
            extensions = scope.ServiceProvider.GetRequiredService<DocumentExtractionService>().SupportedExtensions.ToList();
        var pattern = string.Join(";", extensions.Select(e => "*" + e));
        var dialog = new OpenFileDialog { Multiselect = true, Filter = $"Documents ({pattern})|{pattern}" };
        if (dialog.ShowDialog() != true) return;
        // All rows show at once; files are ingested one after another, skipping rows removed while they wait.
        var queued = dialog.FileNames.Select(path => (path, item: AddRow(Path.GetFileName(path)))).ToList();
        foreach (var (path, item) in queued.Where(q => Files.Contains(q.item)))
            await IngestAsync(item, async (ingestion, status) =>
                await ingestion.AddFileAsync(_notebookId, Path.GetFileName(path), await File.ReadAllBytesAsync(path), status));
    }

    [RelayCommand]
    private async Task AddUrlAsync()
    {
        var url = SourceUrl.Trim();
        if (url.Length == 0) return;
        SourceUrl = "";
        await IngestAsync(AddRow(url), (ingestion, status) => ingestion.AddUrlAsync(_notebookId, url, status));
    }

    [RelayCommand]
    private async Task RemoveFileAsync(Guid id)
    {
        // A file still being ingested has no row to delete yet.
        if (Files.FirstOrDefault(f => f.Id == id) is not { IsProcessing: false } item) return;
        using (var scope = _scopeFactory.CreateScope())
            await scope.ServiceProvider.GetRequiredService<NotebookRepository>().DeleteFileAsync(id);
        Files.Remove(item);
    }

    private static FileItem ReadyRow(NotebookFile f) =>
        new() { Id = f.Id, Display = f.OriginalName, IsReady = true, StatusText = "Ready" };

    private FileItem AddRow(string display)
    {
        // An id of its own so Remove finds the row; a stored file replaces it with a ready row.
        var item = new FileItem { Id = Guid.NewGuid(), Display = display, StatusText = "Waiting…" };
        Files.Add(item);
        return item;
    }

    private async Task IngestAsync(FileItem item, Func<IngestionService, IProgress<string>, Task<NotebookFile>> add)
    {
        item.IsProcessing = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var ingestion = scope.ServiceProvider.GetRequiredService<IngestionService>();
            // Progress posts each status back to the UI thread it was created on.
            var status = new Progress<string>(s => item.StatusText = s);
            var file = await Task.Run(() => add(ingestion, status));
            // Id raises no change notification, so the stored file gets a new row.
            Files[Files.IndexOf(item)] = ReadyRow(file);
        }
        catch (Exception ex)
        {
            item.StatusText = $"Failed: {ex.Message}";
        }
        finally
        {
            item.IsProcessing = false;
        }
    }

    // Several kinds may generate at once, each with its own placeholder in the strip.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task GenerateAsync(string kind)
    {
        if (Chat.SessionId is not { } sessionId) return;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        var placeholder = Chat.BeginGeneratingArtifact(kind, _notebookId);
        ArtifactStatus = $"Generating {kind}…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var runner = scope.ServiceProvider.GetRequiredService<ArtifactJobRunner>();
            await Task.Run(() => runner.RunAsync(sessionId, kind, Options,
                s => dispatcher.InvokeAsync(() => ArtifactStatus = s)));
            ArtifactStatus = "";
        }
        catch (Exception ex)
        {
            ArtifactStatus = $"Couldn't generate the {kind}: {ex.Message}";
        }
        finally
        {
            Chat.EndGeneratingArtifact(placeholder);
        }
        await Chat.LoadArtifactsAsync(highlightNew: true);
    }
}
