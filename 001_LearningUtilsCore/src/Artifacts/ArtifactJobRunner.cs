using LearningUtils.Core.Models;

namespace LearningUtils.Core.Artifacts;

public class ArtifactJobRunner
{
    public Task<Artifact> RunAsync(Guid sessionId, string kind, ArtifactOptions options, Action<string>? status = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
    public Task RecordQuizAttemptAsync(Guid artifactId, double scorePct) => throw new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
}
