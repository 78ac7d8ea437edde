/*
 * Shows the state of the local Llama server and edits options that take effect only at the next
 * start. The constructor fills those options from the saved files and falls back to the running
 * AppSettings; SaveOptions writes them back. RefreshStatus subscribes to the host's Updated event
 * once and Detach unsubscribes, so the page has to pair the two calls. Each host update then
 * reruns UpdateStatus and RefreshAccelerator on the UI thread. A backup runs on a worker thread,
 * while a restore is only staged with DatabaseBackupService.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace LearningUtils.ViewModels;

/// <summary>
/// Settings page: engine status and accelerator hint, restart, the Llama server options and
/// language (saved to models.json / preferences.json, read at the next start), backup and restore.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly LlamaServerProvider _llm;
    private readonly LlamaServerEmbeddingProvider _embedder;
    private readonly LlamaServerHost _host;
    private readonly DatabaseBackupService _backup;
    private readonly IServiceProvider _services;
    private readonly AppSettings _settings;
    // WMI is slow and the GPUs do not change while the app runs.
    private static IReadOnlyList<string>? _gpus;
    /// <summary>
    /// Stops repeated RefreshStatus calls from subscribing twice; Detach resets it so that a later
    /// call subscribes again.
    /// </summary>
    private bool _attached;

    [ObservableProperty] private string _chatStatus = "";
    [ObservableProperty] private string _embeddingStatus = "";
    [ObservableProperty] private string _accelerator = "";
    [ObservableProperty] private string _systemGpus = "";
    [ObservableProperty] private int _contextSize;
    [ObservableProperty] private string _chatFormat = "";
    [ObservableProperty] private bool _enableThinking;
    [ObservableProperty] private string _language = "";
    [ObservableProperty] private string _optionsStatus = "";
    [ObservableProperty] private string _backupStatus = "";

    public static string[] Languages { get; } =
    [
        "English", "Spanish", "French", "German", "Italian", "Portuguese",
        "Chinese", "Japanese", "Korean", "Vietnamese", "Arabic", "Russian",
        "Hindi", "Thai", "Dutch", "Swedish",
    ];
    /// <summary>
    /// A saved or configured size that is not in this list is still loaded into ContextSize by the
    /// constructor.
    /// </summary>
    public int[] ContextSizes { get; } = [4096, 8192, 16384, 32768, 65536, 131072];
    // "auto" uses the template inside the GGUF; the others are llama.cpp's built-in names.
    public string[] ChatFormats { get; } = ["auto", "chatml", "gemma", "llama3", "mistral-v7", "phi4", "deepseek3", "gpt-oss"];

    public SettingsViewModel(LlamaServerProvider llm, LlamaServerEmbeddingProvider embedder, LlamaServerHost host,
        DatabaseBackupService backup, IServiceProvider services, IOptions<AppSettings> settings)
    {
        _llm = llm; _embedder = embedder; _host = host; _backup = backup; _services = services; _settings = settings.Value;
        // Saved values first: they may differ from the running ones until the next start.
        var models = UserModelSettingsStore.Load(_settings.DataFolder);
        // A saved size of null or 0 falls back to the configured size; a saved 8192 is used as it
        // is.
        ContextSize = models.ContextSize is { } size && size > 0 ? size : (int)_settings.Llama.ContextSize;
        ChatFormat = string.IsNullOrWhiteSpace(models.ChatFormat) ? _settings.Llama.ChatFormat : models.ChatFormat;
        // A null value means the option was never saved, so the configured setting applies.
        EnableThinking = models.EnableThinking ?? _settings.Llama.EnableThinking;
        var language = UserPreferencesStore.Load(_settings.DataFolder).PreferredLanguage;
        // A blank saved language, which SaveOptions can write, reads back here as the configured
        // PreferredLanguage.
        Language = string.IsNullOrWhiteSpace(language) ? _settings.PreferredLanguage : language;
    }

    /// <summary>Reads the engine status and keeps following the host until <see cref="Detach"/>.</summary>
    public void RefreshStatus()
    {
        // Calling this more than once only refreshes the text; the event handler is added just
        // once.
        if (!_attached) { _host.Updated += OnHostUpdated; _attached = true; }
        UpdateStatus();
    }

    /// <summary>Backend and device from the server log, plus the GPUs Windows reports (queried once per run).</summary>
    public void RefreshAccelerator()
    {
        Accelerator = AcceleratorInfo.Summary(_host.LogText);
        // The static cache is shared by every instance, and an empty result is cached too, so
        // Windows is asked only on the first call.
        _gpus ??= AcceleratorInfo.SystemGpus();
        SystemGpus = _gpus.Count == 0 ? "No GPU reported by Windows" : string.Join(", ", _gpus);
    }

    public void Detach()
    {
        _host.Updated -= OnHostUpdated;
        _attached = false;
    }

    // The host raises Updated off the UI thread.
    private void OnHostUpdated() => Application.Current?.Dispatcher.BeginInvoke(() => { UpdateStatus(); RefreshAccelerator(); });

    private void UpdateStatus()
    {
        // The checks run in order: no model, then available (with a note when running on CPU),
        // then the provider's own status text, else "Not started".
        ChatStatus = !_llm.HasModel ? "No chat model — use Manage models…"
            : _llm.IsAvailable ? (_llm.RunningOnCpu ? "Ready (on CPU — slower, not hung)" : "Ready")
            : string.IsNullOrEmpty(_llm.StatusText) ? "Not started" : _llm.StatusText;
        // The embedding check reads the configured path rather than a provider flag; a dimension
        // of 0 shows a plain "Ready".
        EmbeddingStatus = string.IsNullOrWhiteSpace(_settings.Llama.EmbeddingModelPath) ? "No embedding model — use Manage models…"
            : _embedder.IsAvailable ? (_embedder.Dimension > 0 ? $"Ready ({_embedder.Dimension}-dim)" : "Ready")
            : string.IsNullOrEmpty(_host.EmbeddingStatus) ? "Not started" : _host.EmbeddingStatus;
    }

    /// <summary>Reloads the configured chat and embedding models through their providers.</summary>
    [RelayCommand]
    private async Task RestartServerAsync()
    {
        try
        {
            // Reloads from the paths in the running AppSettings; options saved but not yet applied
            // are not passed in here.
            if (_llm.HasModel) await _llm.ReloadAsync(_settings.Llama.ModelPath);
            if (!string.IsNullOrWhiteSpace(_settings.Llama.EmbeddingModelPath))
                await _embedder.ReloadAsync(_settings.Llama.EmbeddingModelPath);
            // A failure in either reload skips this and replaces ChatStatus, even when the
            // embedding model was the one that failed.
            UpdateStatus();
        }
        catch (Exception ex) { ChatStatus = "Failed: " + ex.Message; }
        // Runs after success and after failure alike, so the accelerator line reflects whatever
        // the host log now holds.
        RefreshAccelerator();
    }

    [RelayCommand]
    private void ManageModels()
    {
        // Resolved from the injected provider each time it opens; the call blocks until the modal
        // window closes, and then the status is re-read to pick up model changes.
        var window = _services.GetRequiredService<SettingsWindow>();
        window.Owner = Application.Current.MainWindow;
        SystemThemeWatcher.Watch(window);
        window.ShowDialog();
        UpdateStatus();
    }

    /// <summary>Loads each file before saving so the entries written elsewhere are kept.</summary>
    [RelayCommand]
    private void SaveOptions()
    {
        // An empty ChatFormat is saved as "auto".
        var models = UserModelSettingsStore.Load(_settings.DataFolder);
        models.ContextSize = ContextSize;
        models.ChatFormat = string.IsNullOrWhiteSpace(ChatFormat) ? "auto" : ChatFormat.Trim();
        models.EnableThinking = EnableThinking;
        UserModelSettingsStore.Save(_settings.DataFolder, models);
        var prefs = UserPreferencesStore.Load(_settings.DataFolder);
        prefs.PreferredLanguage = Language.Trim();
        UserPreferencesStore.Save(_settings.DataFolder, prefs);
        OptionsStatus = "Saved — takes effect the next time LearningUtils starts.";
    }

    [RelayCommand]
    private async Task BackUpAsync()
    {
        // The suggested file name carries today's date as year-month-day.
        var dialog = new SaveFileDialog
        {
            FileName = $"learningutils-{DateTime.Now:yyyy-MM-dd}.db",
            Filter = "Database backup (*.db)|*.db|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        BackupStatus = "Backing up…";
        try
        {
            // The backup runs off the UI thread, and the await returns here so the status is set
            // on the UI thread.
            await Task.Run(() => _backup.BackupAsync(dialog.FileName));
            BackupStatus = "Backed up to " + dialog.FileName;
        }
        catch (Exception ex) { BackupStatus = "Backup failed: " + ex.Message; }
    }

    [RelayCommand]
    private void Restore()
    {
        var dialog = new OpenFileDialog { Filter = "Database backup (*.db)|*.db|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only stages the file; any exception from staging is shown in BackupStatus.
            _backup.RequestRestore(dialog.FileName);
            BackupStatus = "Restore staged — restart LearningUtils to apply it. Current data will be replaced.";
        }
        catch (Exception ex) { BackupStatus = "Restore failed: " + ex.Message; }
    }
}
