using LearningUtils.Core.Serialization;

namespace LearningUtils.Core.Artifacts;

public class Quiz
{
    public string Title { get; set; } = "";
    public List<QuizQuestion> Questions { get; set; } = new();

    /// <summary>Reads the model's JSON (text around the object, such as code fences, is ignored) and keeps the questions that can be scored.</summary>
    public static Quiz Parse(string json)
    {
        var quiz = ModelReplyJson.Read<Quiz>(json, '{', '}') ?? throw new FormatException("The model's quiz is not valid JSON.");
        quiz.Questions.RemoveAll(q => string.IsNullOrWhiteSpace(q.Prompt) || q.Options is not { Count: >= 2 } || q.CorrectIndex < 0 || q.CorrectIndex >= q.Options.Count);
        return quiz.Questions.Count > 0 ? quiz : throw new FormatException("The model's quiz has no usable question (each needs a prompt, options and a correct index among them).");
    }
}
