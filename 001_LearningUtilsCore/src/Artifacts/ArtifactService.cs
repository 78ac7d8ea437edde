namespace LearningUtils.Core.Artifacts;

public class ArtifactService
{
    private static Exception Todo() => new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
}
