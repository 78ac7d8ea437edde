/*
 * Quiz.Parse drops it unless Prompt is set and CorrectIndex falls within two or more Options.
 */
namespace LearningUtils.Core.Artifacts;

public class QuizQuestion
{
    public string Prompt { get; set; } = "";
    public List<string> Options { get; set; } = new();
    public int CorrectIndex { get; set; }
    public string Explanation { get; set; } = "";
}
