/*
 * Runs one AI transformation (translate, rewrite or reformat) over the source text of the notebook
 * that owns this session. Its options, progress, status and result are all bindable properties.
 * RunAsync does the heavy work on a worker thread inside a fresh DI scope, chooses the service
 * call from Operation, and posts progress back to the UI dispatcher. Any failure, including a
 * notebook with no source text, ends up in Status instead of propagating.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.AI;
using LearningUtils.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.ViewModels;

public partial class TransformViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _sessionId;

    /// <summary>
    /// Changing Operation also raises change notifications for IsTranslate, IsRewrite and
    /// IsReformat, since those are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTranslate), nameof(IsRewrite), nameof(IsReformat))]
    private string _operation = "Translate";

    [ObservableProperty] private string _targetLanguage = "Vietnamese";
    [ObservableProperty] private string _style = "";
    /// <summary>
    /// Comma-separated; RunAsync trims entries and drops empty ones, so "md, ,html" becomes ["md",
    /// "html"].
    /// </summary>
    [ObservableProperty] private string _formats = "auto";
    [ObservableProperty] private bool _addHeadings;
    [ObservableProperty] private bool _boldKeyTerms;
    [ObservableProperty] private bool _addToc;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private bool _isRunning;

    public string[] Operations { get; } = { "Translate", "Rewrite", "Reformat" };
    public string[] Languages { get; } =
    {
        "English", "Spanish", "French", "German", "Italian", "Portuguese",
        "Chinese", "Japanese", "Korean", "Vietnamese", "Arabic", "Russian",
        "Hindi", "Thai", "Dutch", "Swedish",
    };

    public TransformViewModel(IServiceScopeFactory scopeFactory, Guid sessionId)
    {
        _scopeFactory = scopeFactory;
        _sessionId = sessionId;
    }

    public bool IsTranslate => Operation == "Translate";
    public bool IsRewrite => Operation == "Rewrite";
    public bool IsReformat => Operation == "Reformat";

    [RelayCommand]
    private async Task RunAsync()
    {
        IsRunning = true;
        Progress = 0;
        Status = "Working…";
        Result = "";
        try
        {
            // Captured before Task.Run, because the worker body runs off the UI thread and must
            // post progress through this dispatcher.
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Result = await Task.Run(async () =>
            {
                // The scope is disposed when the worker lambda finishes, so the repository and
                // service live only for this one run.
                using var scope = _scopeFactory.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<NotebookRepository>();
                var ai = scope.ServiceProvider.GetRequiredService<TransformationService>();
                var notebookId = await repo.GetNotebookIdForSessionAsync(_sessionId);
                var source = await repo.GetNotebookSourceTextAsync(notebookId, 60000);
                if (string.IsNullOrWhiteSpace(source))
                {
                    // The message reaches the user through the catch below as "Failed: …".
                    throw new InvalidOperationException("This notebook has no source text yet — add a file first.");
                }

                // Posts each progress value to the UI thread without waiting for it to be applied.
                void Report(double p) => dispatcher.InvokeAsync(() => Progress = p);
                // An Operation outside the three known names yields an empty Result, and Status
                // still becomes "Done.".
                return Operation switch
                {
                    "Translate" => await ai.TranslateAsync(source, TargetLanguage, Report),
                    "Rewrite" => await ai.RewriteAsync(
                        source, "English",
                        style: string.IsNullOrWhiteSpace(Style) ? null : Style,
                        onProgress: Report),
                    "Reformat" => await ai.ReformatAsync(
                        source, "English",
                        formats: Formats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        addHeadings: AddHeadings, boldKeyTerms: BoldKeyTerms, addToc: AddToc,
                        onProgress: Report),
                    _ => "",
                };
            });
            Status = "Done.";
        }
        catch (Exception ex)
        {
            Status = $"Failed: {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so IsRunning is always cleared.
            IsRunning = false;
        }
    }
}
