/*
 * Lists the GGUF files in a repository, downloads the chosen chat or embedding model into the
 * models folder with progress, then reloads the matching provider and saves the model path. Just
 * before each reload, the engine options on this view are copied into the shared AppSettings
 * object: GPU layers and flash attention, plus pooling and prefixes for embeddings. The
 * constructor fills the properties from AppSettings and the saved user store, and copies the
 * host's log text into GpuInfo whenever the host raises Updated. A download needs a selected file,
 * so listing comes first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Options;

namespace LearningUtils.ViewModels;

/// <summary>Pick & download the chat/embedding models, with progress,
/// and persist the chosen GGUF paths.</summary>
public partial class ModelsViewModel : ObservableObject
{
    private readonly LlamaServerProvider _llm;
    private readonly LlamaServerEmbeddingProvider _embedder;
    private readonly LlamaServerHost _host;
    private readonly ModelDownloadService _downloader;
    private readonly AppSettings _settings;

    /// <summary>
    /// Default repository ids stay until the user edits them; ListAsync does nothing for a blank
    /// one.
    /// </summary>
    [ObservableProperty] private string _chatRepoId = "lmstudio-community/gemma-4-E2B-it-GGUF";
    [ObservableProperty] private string _embedRepoId = "gpustack/bge-m3-GGUF";
    [ObservableProperty] private string? _selectedChatFile;
    [ObservableProperty] private string? _selectedEmbedFile;
    [ObservableProperty] private bool _useE5Prefixes;
    /// <summary>
    /// Starts as one of PoolingOptions; the constructor replaces it with a saved non-blank value.
    /// </summary>
    [ObservableProperty] private string _selectedPooling = "cls";
    [ObservableProperty] private double _chatProgress;
    [ObservableProperty] private double _embedProgress;
    [ObservableProperty] private string _chatStatus = "";
    [ObservableProperty] private string _embedStatus = "";
    /// <summary>
    /// Both download commands set this to true and always clear it in their finally blocks.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _autoGpuLayers;
    [ObservableProperty] private bool _flashAttention;
    [ObservableProperty] private int _gpuLayers;
    [ObservableProperty] private string _gpuInfo = "";

    public ObservableCollection<string> ChatFiles { get; } = [];
    public ObservableCollection<string> EmbedFiles { get; } = [];
    public string[] PoolingOptions { get; } = ["mean", "last", "cls", "none"];

    public ModelsViewModel(LlamaServerProvider llm, LlamaServerEmbeddingProvider embedder,
        LlamaServerHost host, ModelDownloadService downloader, IOptions<AppSettings> settings)
    {
        // Only the settings.Value object is kept, and ApplyEngineOverrides and the embed download
        // later write into it.
        _llm = llm; _embedder = embedder; _host = host; _downloader = downloader; _settings = settings.Value;
        // The status shows whether the providers already hold a loaded model when this view is
        // created.
        ChatStatus = _llm.IsAvailable ? "Loaded ✓" : "Not loaded";
        EmbedStatus = _embedder.IsAvailable ? $"Loaded ✓ ({_embedder.Dimension}-dim)" : "Not loaded";
        AutoGpuLayers = _settings.Llama.AutoGpuLayers;
        FlashAttention = _settings.Llama.FlashAttention;
        GpuLayers = _settings.Llama.GpuLayerCount;
        // Saved pooling and prefix choices start the pickers, so a later download keeps them.
        var saved = UserModelSettingsStore.Load(_settings.DataFolder);
        if (!string.IsNullOrWhiteSpace(saved.EmbeddingPoolingType)) SelectedPooling = saved.EmbeddingPoolingType;
        // Only a stored non-null value replaces the false default.
        if (saved.UseE5Prefixes is { } useE5Prefixes) UseE5Prefixes = useE5Prefixes;
        GpuInfo = _host.LogText;
        // The assignment is posted to the WPF dispatcher, so GpuInfo is set on the UI thread
        // whichever thread raises Updated. When Application.Current is null, the update is
        // skipped.
        _host.Updated += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => GpuInfo = _host.LogText);
    }

    /// <summary>
    /// Worked out from DataFolder on every access.
    /// </summary>
    private string ModelsFolder => UserModelSettingsStore.ModelsFolder(_settings.DataFolder);

    [RelayCommand]
    private async Task ListChatFilesAsync()
    {
        await ListAsync(ChatRepoId, ChatFiles, s => ChatStatus = s, preferred => SelectedChatFile = preferred);
    }

    [RelayCommand]
    private async Task ListEmbedFilesAsync()
    {
        await ListAsync(EmbedRepoId, EmbedFiles, s => EmbedStatus = s, preferred => SelectedEmbedFile = preferred);
    }

    /// <summary>
    /// Both list commands share this method and pass callbacks that write to their own status and
    /// selection properties.
    /// </summary>
    private async Task ListAsync(string repo, ObservableCollection<string> target, Action<string> setStatus, Action<string?> select)
    {
        if (string.IsNullOrWhiteSpace(repo)) return;
        setStatus("Listing files…");
        try
        {
            var files = await _downloader.ListGgufFilesAsync(repo);
            // The list is cleared only after the fetch succeeds, so a failed listing leaves the
            // previous entries in place.
            target.Clear();
            foreach (var f in files) target.Add(f);
            // Picks the first name containing Q4_K_M in any letter case, otherwise the first file,
            // or null when the list is empty. For example, ["x.Q8_0.gguf", "x.q4_k_m.gguf"]
            // selects the second.
            select(files.FirstOrDefault(f => f.Contains("Q4_K_M", StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault());
            setStatus($"{files.Count} GGUF file(s) found.");
        }
        catch (Exception ex) { setStatus("Could not list files: " + ex.Message); }
    }

    [RelayCommand]
    private async Task DownloadChatAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedChatFile)) { ChatStatus = "Pick a file first (List files)."; return; }
        IsBusy = true;
        try
        {
            ChatStatus = "Downloading…";
            // A null Fraction, where no total is known, shows as 0.
            var dl = new Progress<DownloadProgress>(p => ChatProgress = p.Fraction ?? 0);
            var path = await _downloader.DownloadAsync(ChatRepoId, SelectedChatFile!, ModelsFolder, dl);
            // Applied before the reload so the engine starts with the GPU choices currently on
            // screen.
            ApplyEngineOverrides();
            ChatStatus = "Starting engine & loading model…";
            // The same progress bar reports the engine download during the reload. A Fraction of
            // 0.42 shows "Downloading AI engine 42%…".
            var load = new Progress<DownloadProgress>(p =>
            {
                ChatProgress = p.Fraction ?? 0;
                ChatStatus = p.Fraction is { } f ? $"Downloading AI engine {f*100:0}%…" : "Downloading AI engine…";
            });
            await _llm.ReloadAsync(path, load);
            // The path is saved before availability is checked, so it is stored even when loading
            // fails.
            Persist(chat: path);
            ChatStatus = _llm.IsAvailable ? "Loaded ✓" : "Load failed — " + _host.ChatStatus;
        }
        catch (Exception ex) { ChatStatus = "Failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DownloadEmbedAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedEmbedFile)) { EmbedStatus = "Pick a file first (List files)."; return; }
        IsBusy = true;
        try
        {
            EmbedStatus = "Downloading…";
            var dl = new Progress<DownloadProgress>(p => EmbedProgress = p.Fraction ?? 0);
            var path = await _downloader.DownloadAsync(EmbedRepoId, SelectedEmbedFile!, ModelsFolder, dl);
            // Unlike the chat path, pooling and prefix choices must be in settings before the
            // embedder reloads.
            _settings.Llama.UseE5Prefixes = UseE5Prefixes;
            _settings.Llama.EmbeddingPoolingType = SelectedPooling;
            ApplyEngineOverrides();
            EmbedStatus = "Starting engine & loading model…";
            var load = new Progress<DownloadProgress>(p =>
            {
                EmbedProgress = p.Fraction ?? 0;
                EmbedStatus = p.Fraction is { } f ? $"Downloading AI engine {f*100:0}%…" : "Downloading AI engine…";
            });
            await _embedder.ReloadAsync(path, load);
            Persist(embed: path);
            EmbedStatus = _embedder.IsAvailable ? $"Loaded ✓ ({_embedder.Dimension}-dim)" : "Load failed — " + _host.EmbeddingStatus;
        }
        catch (Exception ex) { EmbedStatus = "Failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private void ApplyEngineOverrides()
    {
        _settings.Llama.AutoGpuLayers = AutoGpuLayers;
        _settings.Llama.FlashAttention = FlashAttention;
        _settings.Llama.GpuLayerCount = GpuLayers;
    }

    /// <summary>
    /// Loads the stored settings, changes only the paths that were passed, then saves them, so
    /// saving a chat path keeps the stored embedding path. GpuLayerCount is written on every call.
    /// </summary>
    private void Persist(string? chat = null, string? embed = null)
    {
        var m = UserModelSettingsStore.Load(_settings.DataFolder);
        if (chat is not null) m.ChatModelPath = chat;
        // Pooling and prefix choices are saved only together with an embedding path.
        if (embed is not null) { m.EmbeddingModelPath = embed; m.EmbeddingPoolingType = SelectedPooling; m.UseE5Prefixes = UseE5Prefixes; }
        m.GpuLayerCount = GpuLayers;
        UserModelSettingsStore.Save(_settings.DataFolder, m);
    }
}
