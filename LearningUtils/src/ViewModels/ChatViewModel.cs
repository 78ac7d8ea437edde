/*
 * Drives the chat pane by loading a session's stored messages and its notebook's artifact strip,
 * then running one question at a time through the local engine while showing phase labels and
 * streamed text. SendAsync readies the chat and embedding engines, runs ChatService off the UI
 * thread and sends each UI update back through the dispatcher. _cts exists only while a turn runs,
 * and IsStreaming plus SessionId decide whether SendCommand is enabled. Placeholders added by
 * BeginGeneratingArtifact survive LoadArtifactsAsync reloads until EndGeneratingArtifact removes
 * them. The view reacts to ScrollToEndRequested and TurnCompleted.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.AI;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.Prompts;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Appearance;

namespace LearningUtils.ViewModels;

public partial class ChatViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LlamaServerProvider _llm;
    private readonly LlamaServerEmbeddingProvider _embedder;
    /// <summary>
    /// Created at the start of each send and disposed and nulled in its finally, so Stop has
    /// nothing to cancel between turns.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<MessageViewModel> Messages { get; } = [];
    public ObservableCollection<ArtifactItem> Artifacts { get; } = [];

    [ObservableProperty] private Guid? _sessionId;
    [ObservableProperty] private string _composer = "";
    [ObservableProperty] private bool _hasArtifacts;
    [ObservableProperty] private bool _isStreaming;
    [ObservableProperty] private string _emptyHint = "Ask a question about your files to get started.";
    [ObservableProperty] private bool _needsModelSetup;

    public ChatViewModel(IServiceScopeFactory scopeFactory, LlamaServerProvider llm,
        LlamaServerEmbeddingProvider embedder)
    {
        _scopeFactory = scopeFactory;
        _llm = llm;
        _embedder = embedder;
        // The handler is queued on the UI dispatcher rather than run inline, and the null check
        // skips it when no Application exists.
        _llm.StatusChanged += () => Application.Current?.Dispatcher.BeginInvoke(RefreshModelState);
        RefreshModelState();
    }

    private void RefreshModelState() => NeedsModelSetup = !_llm.HasModel;

    /// <summary>
    /// Both the composer text and the streaming flag feed CanSend, so a change to either
    /// re-evaluates whether Send is enabled.
    /// </summary>
    partial void OnComposerChanged(string value) => SendCommand.NotifyCanExecuteChanged();
    partial void OnIsStreamingChanged(bool value) => SendCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private void SetUpModels()
    {
        // The scope outlives the modal dialog because ShowDialog blocks until the window closes;
        // model state is re-read afterwards because onboarding may have selected a model.
        using var scope = _scopeFactory.CreateScope();
        var vm = scope.ServiceProvider.GetRequiredService<OnboardingViewModel>();
        var window = new OnboardingWindow(vm)
        {
            Owner = Application.Current.MainWindow
        };
        SystemThemeWatcher.Watch(window);
        window.ShowDialog();
        RefreshModelState();
    }

    /// <summary>
    /// Raised from SendAsync's finally block, so it fires after every turn, whether the turn
    /// succeeded, was stopped or failed.
    /// </summary>
    public event Action? TurnCompleted;
    /// <summary>
    /// Fired whenever the conversation should move to its newest content:
    /// after loading a session's history, and after each user/assistant turn.
    /// The View owns the actual scrolling; the VM just signals the moment.
    /// </summary>
    public event Action? ScrollToEndRequested;

    /// <summary>True while a session's history is being loaded.</summary>
    public bool IsLoadingHistory { get; private set; }

    /// <summary>
    /// SessionId is set first so that the artifact reload at the end reads the new session. The
    /// finally clears IsLoadingHistory and requests a scroll even if loading throws.
    /// </summary>
    public async Task LoadSessionAsync(Guid sessionId)
    {
        SessionId = sessionId;
        Messages.Clear();
        IsLoadingHistory = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
            var history = await repo.GetMessagesAsync(sessionId);
            foreach (var m in history)
            {
                // Strip <think> blocks from stored assistant output.
                var content = m.Role == "user" ? m.Content : ChatResponseSanitizer.Clean(m.Content);
                var vm = new MessageViewModel
                {
                    IsUser = m.Role == "user",
                    Content = content
                };
                // A blank sanitized assistant answer (e.g. the raw output was all <think>) renders
                // a plain fallback instead.
                if (!vm.IsUser && !ChatResponseSanitizer.HasVisibleText(content))
                {
                    vm.Content = ChatPrompts.EmptyAnswerFallback();
                }
                // Only assistant messages get sources and plans. Citation filtering runs after the
                // sources are applied, and FinalizeRendering comes last.
                if (!vm.IsUser)
                {
                    vm.ApplySources(m.Sources);
                    vm.KeepOnlyCitedSources();
                    vm.ApplyPlan(m.Plan);
                    vm.FinalizeRendering();
                }
                Messages.Add(vm);
            }
            await LoadArtifactsAsync();
        }
        finally
        {
            IsLoadingHistory = false;
            ScrollToEndRequested?.Invoke();
        }
    }

    /// <summary>
    /// previousIds captures the finished items before the strip is cleared, so with highlightNew
    /// set only unseen ids get IsNew. For example, if the strip held A and B and the notebook now
    /// has A, B and C, only C is flagged.
    /// </summary>
    public async Task LoadArtifactsAsync(bool highlightNew = false)
    {
        var previousIds = Artifacts.Where(a => !a.IsGenerating).Select(a => a.Id).ToHashSet();
        var inFlight = Artifacts.Where(a => a.IsGenerating).ToList();
        Artifacts.Clear();
        // With no session selected, the in-flight placeholders are dropped along with everything
        // else.
        if (SessionId is not { } sessionId) { HasArtifacts = false; return; }
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
        var notebookId = await repo.GetNotebookIdForSessionAsync(sessionId);
        var all = await repo.GetArtifactsForNotebookAsync(notebookId);
        // Quizzes with at least one attempt show their best score rounded to a whole percent, so
        // 86.4 displays as 86%; every other item gets a null score.
        foreach (var a in all)
            Artifacts.Add(new ArtifactItem(
                a.Id, a.Kind, a.Name,
                a.Kind == ArtifactKinds.Quiz && a.Attempts > 0 ? $"{a.BestScorePct:0}%" : null)
            {
                IsNew = highlightNew && !previousIds.Contains(a.Id),
                NotebookId = notebookId
            });
        // Keep any still-generating placeholders alive across the reload so a
        // sibling generation finishing doesn't wipe an in-flight thumbnail.
        foreach (var p in inFlight)
            if (p.NotebookId == notebookId && p.IsGenerating) Artifacts.Add(p);
        HasArtifacts = Artifacts.Count > 0;
    }

    /// <summary>
    /// Drop a content-free placeholder into the strip while an artifact
    /// generates, so the user sees it the moment generation starts.
    /// Pair with <see cref="EndGeneratingArtifact"/> in a try/finally.
    /// </summary>
    public ArtifactItem BeginGeneratingArtifact(string kind, Guid notebookId)
    {
        // The placeholder is appended to the end of the strip, and HasArtifacts is forced true so
        // the strip appears at once.
        var placeholder = ArtifactItem.Generating(kind, notebookId);
        Artifacts.Add(placeholder);
        HasArtifacts = true;
        return placeholder;
    }

    public void EndGeneratingArtifact(ArtifactItem placeholder)
    {
        // HasArtifacts is recomputed rather than cleared, because finished artifacts or other
        // placeholders may remain.
        Artifacts.Remove(placeholder);
        HasArtifacts = Artifacts.Count > 0;
    }

    [RelayCommand]
    private void OpenArtifact(ArtifactItem? item)
    {
        // Placeholders have no stored artifact to show, so clicking one does nothing. Opening an
        // item also clears its new-item highlight.
        if (item is null || item.IsGenerating) return;
        item.IsNew = false;
        // Show is non-modal, so each call opens another viewer beside the chat.
        var window = new ArtifactViewerWindow(new ArtifactViewerViewModel(_scopeFactory, item.Id))
        {
            Owner = Application.Current.MainWindow
        };
        window.Show();
    }

    [RelayCommand]
    private async Task RenameArtifactAsync(ArtifactItem? item)
    {
        if (item is null) return;
        var name = await InputDialog.ShowAsync("Rename artifact", "Name", item.Name);
        // A cancelled or blank entry leaves the name unchanged. The trimmed name is saved first
        // and only then shown.
        if (string.IsNullOrWhiteSpace(name)) return;
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<NotebookRepository>()
            .RenameArtifactAsync(item.Id, name.Trim());
        item.Name = name.Trim();
    }

    /// <summary>
    /// Sending needs an idle pane, a selected session and non-blank text.
    /// </summary>
    private bool CanSend() => !IsStreaming && SessionId is not null && !string.IsNullOrWhiteSpace(Composer);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        if (SessionId is not { } sessionId) return;
        var text = Composer.Trim();
        // The composer is cleared and streaming is flagged before any awaiting, so the same text
        // can't be sent twice.
        Composer = "";
        IsStreaming = true;
        SendCommand.NotifyCanExecuteChanged();

        Messages.Add(MessageViewModel.User(text));
        // The assistant bubble is added right away with a label, so progress is visible before the
        // engine is even ready.
        var assistant = new MessageViewModel
        {
            IsUser = false,
            IsStreaming = true,
            PhaseLabel = "Understanding your question…"
        };
        Messages.Add(assistant);

        _cts = new CancellationTokenSource();
        var dispatcher = Application.Current.Dispatcher;
        // Measures the gap between accepted progress snapshots for the 80 ms throttle below.
        var throttle = Stopwatch.StartNew();
        // Track the latest pipeline phase so prompt-processing progress is
        // only shown while the answer is being produced.
        var phase = ChatPhase.Understanding;

        // Subscribed before the try and always removed in its finally, so the handler lives only
        // as long as this turn.
        _llm.StatsUpdated += OnProcessingProgress;
        try
        {
            assistant.PhaseLabel = "Starting AI engine…";
            // Engine status is mirrored into the bubble only while EnsureReadyAsync runs; the
            // inner finally unsubscribes even on cancellation.
            _llm.StatusChanged += OnEngineStatus;
            bool ready;
            try { ready = await _llm.EnsureReadyAsync(_cts.Token); }
            finally { _llm.StatusChanged -= OnEngineStatus; }
            // The message depends on whether a model is selected at all. The outer catch turns it
            // into an error bubble.
            if (!ready)
                throw new InvalidOperationException(_llm.HasModel
                    ? $"Couldn't start the local AI engine — {_llm.StatusText}. See Settings → Llama server, or try Restart server."
                    : "No chat model is selected yet. Open Settings → Manage models to download one.");

            // The embedding engine is readied too, under the same token, before the scoped
            // ChatService runs.
            await _embedder.EnsureReadyAsync(_cts.Token);
            using var scope = _scopeFactory.CreateScope();
            var chat = scope.ServiceProvider.GetRequiredService<ChatService>();
            // Run the blocking local-inference call off the UI thread — otherwise the
            // spinner/stop button freeze until the first token streams in.
            var result = await Task.Run(() => chat.SendAsync(sessionId, text,
                onPhase: p => { phase = p; dispatcher.InvokeAsync(() => assistant.PhaseLabel = p switch
                {
                    ChatPhase.Understanding => "Understanding your question…",
                    ChatPhase.Searching => "Searching your sources…",
                    ChatPhase.Condensing => "Condensing sources…",
                    ChatPhase.Writing => "Writing the answer…",
                    _ => null
                }); },
                onProgress: snapshot =>
                {
                    // Streamed text replaces the phase label once tokens arrive.
                    if (throttle.ElapsedMilliseconds < 80) return; // ~13/sec
                    // Snapshots arriving within 80 ms of the last accepted one are dropped. With a
                    // token every 20 ms, roughly every fourth is shown; the final text comes from
                    // the result anyway.
                    throttle.Restart();
                    dispatcher.InvokeAsync(() =>
                    {
                        assistant.PhaseLabel = null;
                        assistant.Content = snapshot;
                    });
                }, _cts.Token));

            // The await resumes on the calling context, so the final result is written directly
            // and replaces the last throttled snapshot.
            assistant.Content = result.AssistantMessage.Content;
            assistant.PhaseLabel = null;
            assistant.Stats = _llm.LastStats;
            assistant.RetrievalSummary = "🔍 " + result.RetrievalSummary;
            assistant.ApplyPlan(result.Intent);
            assistant.ApplySources(result.AssistantMessage.Sources);
            assistant.KeepOnlyCitedSources();
            assistant.FinalizeRendering();
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps any partial text and shows "(stopped)" only if nothing arrived.
            assistant.Content = string.IsNullOrEmpty(assistant.Content) ? "(stopped)" : assistant.Content;
        }
        catch (Exception ex)
        {
            // Any other failure, including the not-ready exception above, replaces the bubble's
            // text with the error message.
            assistant.IsError = true;
            assistant.Content = ex.Message;
        }
        finally
        {
            // Cleanup runs for success, stop and failure alike, so the pane returns to idle and
            // Send is re-evaluated.
            _llm.StatsUpdated -= OnProcessingProgress;
            assistant.IsStreaming = false;
            assistant.PhaseLabel = null;
            IsStreaming = false;
            SendCommand.NotifyCanExecuteChanged();
            _cts?.Dispose();
            _cts = null;
            TurnCompleted?.Invoke();
        }

        // Surface prompt-processing progress only during the answering phase.
        void OnProcessingProgress()
        {
            // Progress is shown only in the Writing phase while the engine reports prompt
            // processing. PromptProgress is a fraction: 0.42 becomes "Processing prompt… 42%".
            if (phase != ChatPhase.Writing || !_llm.IsProcessingPrompt) return;
            var pct = _llm.PromptProgress * 100;
            dispatcher.InvokeAsync(() =>
                assistant.PhaseLabel = $"Processing prompt… {pct:0}%");
        }

        // Show the engine's load/start status while it warms up.
        void OnEngineStatus() =>
            dispatcher.InvokeAsync(() => assistant.PhaseLabel = _llm.StatusText);
    }

    /// <summary>
    /// Cancels the running turn's token. Between turns _cts is null, so this does nothing.
    /// </summary>
    [RelayCommand]
    private void Stop() => _cts?.Cancel();
}
