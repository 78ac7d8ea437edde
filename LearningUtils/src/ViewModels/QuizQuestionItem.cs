/*
 * Wraps one QuizQuestion for the viewer and passes every change of SelectedIndex to the callback
 * it was given, which decides when to set IsRevealed. IsCorrect, CanAnswer and Feedback are
 * derived from those two properties and are re-announced whenever they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LearningUtils.Core.Artifacts;

namespace LearningUtils.ViewModels;

/// <summary>One quiz question as the viewer shows it: the chosen option and, once revealed, the verdict.</summary>
public partial class QuizQuestionItem : ObservableObject
{
    private readonly QuizQuestion _question;
    private readonly Action<QuizQuestionItem> _answered;

    public QuizQuestionItem(int number, QuizQuestion question, Action<QuizQuestionItem> answered)
    {
        _question = question;
        _answered = answered;
        Prompt = $"{number}. {question.Prompt}";
    }

    public string Prompt { get; }
    public IReadOnlyList<string> Options => _question.Options;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCorrect))] private int _selectedIndex = -1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAnswer), nameof(Feedback))] private bool _isRevealed;

    public bool CanAnswer => !IsRevealed;
    public bool IsCorrect => SelectedIndex == _question.CorrectIndex;

    /// <summary>
    /// Empty until the row is revealed. After that, an unanswered row (index -1) reads "Not
    /// answered. The answer is: …", followed by the explanation on a new line when there is one.
    /// </summary>
    public string Feedback => !IsRevealed ? "" :
        (IsCorrect ? "Correct." : $"{(SelectedIndex < 0 ? "Not answered." : "Incorrect.")} The answer is: {_question.Options[_question.CorrectIndex]}")
        + (string.IsNullOrWhiteSpace(_question.Explanation) ? "" : "\n" + _question.Explanation);

    /// <summary>
    /// The generated setter calls this only when the value really changes, so picking the same
    /// option again does not invoke the callback.
    /// </summary>
    partial void OnSelectedIndexChanged(int value) => _answered(this);
}
