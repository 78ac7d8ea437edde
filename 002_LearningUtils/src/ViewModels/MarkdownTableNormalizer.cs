namespace LearningUtils.ViewModels;

public static class MarkdownTableNormalizer
{
    public static string Normalize(string markdown) => throw new NotImplementedException("Notebook screens: list, detail, sessions, chat, sources, artifacts, transform");
}
