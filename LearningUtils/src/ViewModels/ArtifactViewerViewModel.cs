/*
 * Loads one stored artifact through a scoped NotebookRepository, sets the flag and content
 * properties for its kind, and runs the quiz when it is one. LoadAsync has to run first, because
 * it sets _quiz. StartQuiz, Retake and a mode change all use _quiz to build fresh QuizQuestionItem
 * rows wired to OnAnswered. In practice mode each pick is revealed at once and the quiz finishes
 * when every row is revealed. In test mode scoring waits for SubmitCommand. FinishAsync records
 * the percentage through ArtifactJobRunner and reloads the chat's artifact list. Failures while
 * loading or saving are shown in ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.Artifacts;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.ViewModels;

/// <summary>
/// One saved artifact, shown by kind: mind map, infographic, quiz (practice or test, the score
/// recorded on the artifact) or summary. Content that does not parse becomes an error line.
/// </summary>
public partial class ArtifactViewerViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _artifactId;
    /// <summary>
    /// The parsed quiz, kept so that every restart can build new rows from it. It stays null for
    /// the other kinds, which turns StartQuiz into a no-op.
    /// </summary>
    private Quiz? _quiz;

    [ObservableProperty] private string _title = "Loading…";
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isMindmap;
    [ObservableProperty] private bool _isInfographic;
    [ObservableProperty] private bool _isQuiz;
    [ObservableProperty] private bool _isSummary;
    /// <summary>The infographic's or the quiz's own title.</summary>
    [ObservableProperty] private string _heading = "";
    [ObservableProperty] private MindmapNode? _mindmap;
    [ObservableProperty] private IReadOnlyList<InfographicSectionItem> _sections = [];
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private IReadOnlyList<QuizQuestionItem> _questions = [];
    /// <summary>
    /// Changing the mode re-announces IsTest and, through OnQuizModeChanged, restarts the quiz with
    /// empty answers.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTest))] private QuizMode _quizMode = QuizMode.Practice;
    /// <summary>
    /// Also re-evaluates SubmitCommand's CanExecute, so Submit is disabled once the quiz is scored
    /// and enabled again when StartQuiz clears the flag.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))] private bool _isFinished;
    [ObservableProperty] private string? _scoreText;

    public QuizMode[] QuizModes { get; } = Enum.GetValues<QuizMode>();
    public bool IsTest => QuizMode == QuizMode.Test;

    public ArtifactViewerViewModel(IServiceScopeFactory scopeFactory, Guid artifactId)
    {
        _scopeFactory = scopeFactory;
        _artifactId = artifactId;
    }

    public async Task LoadAsync()
    {
        try
        {
            // A scope per load, so the repository is resolved fresh and disposed when the method
            // ends.
            using var scope = _scopeFactory.CreateScope();
            var artifact = await scope.ServiceProvider.GetRequiredService<NotebookRepository>().GetArtifactAsync(_artifactId);
            // Every kind flag stays false, so the view shows only the error; the finally block
            // still clears IsLoading.
            if (artifact is null) { Title = "Artifact"; ErrorMessage = "This artifact no longer exists."; return; }
            Title = artifact.Name;
            switch (artifact.Kind)
            {
                case ArtifactKinds.Mindmap:
                    Mindmap = MindmapNode.Parse(artifact.Content);
                    IsMindmap = true;
                    break;
                case ArtifactKinds.Infographic:
                    var data = InfographicData.Parse(artifact.Content);
                    Heading = data.Title;
                    // The enumeration index becomes AccentIndex, so the first section gets 0, the
                    // second 1, and so on.
                    Sections = data.Sections.Select((s, i) => new InfographicSectionItem(s, i)).ToList();
                    IsInfographic = true;
                    break;
                case ArtifactKinds.Quiz:
                    _quiz = Quiz.Parse(artifact.Content);
                    Heading = _quiz.Title;
                    StartQuiz();
                    IsQuiz = true;
                    break;
                case ArtifactKinds.Summary:
                    Summary = artifact.Content;
                    IsSummary = true;
                    break;
                default:
                    ErrorMessage = $"Unknown artifact kind \"{artifact.Kind}\".";
                    break;
            }
        }
        catch (Exception ex) { ErrorMessage = "This artifact could not be shown: " + ex.Message; }
        finally { IsLoading = false; }
    }

    // A new mode starts the quiz over.
    partial void OnQuizModeChanged(QuizMode value) => StartQuiz();

    [RelayCommand]
    private void Retake() => StartQuiz();

    private void StartQuiz()
    {
        if (_quiz is null) return;
        // New item instances drop any earlier selections and reveals. Numbering starts at 1, so
        // the third question's prompt begins "3. ".
        Questions = _quiz.Questions.Select((q, i) => new QuizQuestionItem(i + 1, q, OnAnswered)).ToList();
        IsFinished = false;
        ScoreText = null;
    }

    /// <summary>Practice checks each answer at once and scores the quiz when the last one is checked.</summary>
    private void OnAnswered(QuizQuestionItem question)
    {
        // Every SelectedIndex change lands here. Test mode ignores it until Submit, and a row that
        // is already revealed keeps its first verdict.
        if (IsTest || question.IsRevealed) return;
        question.IsRevealed = true;
        // Not awaited because this callback is synchronous; the answer that reveals the last row
        // is the one that starts scoring.
        if (Questions.All(q => q.IsRevealed)) _ = FinishAsync();
    }

    private bool CanSubmit() => !IsFinished;

    /// <summary>Test mode: reveals every answer and scores the quiz; unanswered questions count as wrong.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        foreach (var q in Questions) q.IsRevealed = true;
        await FinishAsync();
    }

    private async Task FinishAsync()
    {
        // Set before any await, so SubmitCommand is disabled while the score is still being saved.
        IsFinished = true;
        var correct = Questions.Count(q => q.IsCorrect);
        // For example, 2 correct of 3 gives 66.666…, which the "0" format shows as 67%; the
        // unrounded value is what gets recorded.
        var pct = 100.0 * correct / Questions.Count;
        ScoreText = $"Score: {correct} of {Questions.Count} ({pct:0}%)";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ArtifactJobRunner>().RecordQuizAttemptAsync(_artifactId, pct);
            // The notebook's artifact strip shows the best score as the quiz's badge.
            await scope.ServiceProvider.GetRequiredService<ChatViewModel>().LoadArtifactsAsync();
        }
        catch (Exception ex) { ErrorMessage = "The score could not be saved: " + ex.Message; }
    }
}
