namespace LearningUtils.Core.Artifacts;

public class Quiz
{
    public string Title { get; set; } = "";
    public List<QuizQuestion> Questions { get; set; } = new();
}
