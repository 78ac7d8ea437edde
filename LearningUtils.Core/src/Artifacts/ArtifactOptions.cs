/*
 * Per-job artifact settings with defaults; each kind reads only its own fields, such as
 * QuestionCount and QuizDifficulty for quizzes.
 */
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Artifacts;

public class ArtifactOptions
{
    public InfographicDensity InfographicDensity { get; set; } = InfographicDensity.Standard;
    public int QuestionCount { get; set; } = 10;
    public QuizDifficulty QuizDifficulty { get; set; } = QuizDifficulty.Medium;
    public SummaryLength SummaryLength { get; set; } = SummaryLength.Moderate;
    public SummaryStyle SummaryStyle { get; set; } = SummaryStyle.Paragraph;
    public string? SummaryInstructions { get; set; }
}
