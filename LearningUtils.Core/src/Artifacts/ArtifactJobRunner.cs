/*
 * Runs one artifact generation for a chat session: it finds the session's notebook, reads its
 * source text, has ArtifactService produce content and a title, and saves a new Artifact. It also
 * records quiz attempts on saved artifacts. Progress text goes to an optional callback before each
 * stage.
 */
using LearningUtils.Core.AI;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;

namespace LearningUtils.Core.Artifacts;

/// <summary>One artifact job: reads the session's notebook, generates the artifact and saves it.</summary>
public class ArtifactJobRunner
{
    private readonly NotebookRepository _repo;
    private readonly ArtifactService _artifacts;

    public ArtifactJobRunner(NotebookRepository repo, ArtifactService artifacts)
    {
        _repo = repo;
        _artifacts = artifacts;
    }

    public async Task<Artifact> RunAsync(Guid sessionId, string kind, ArtifactOptions options, Action<string>? status = null, CancellationToken ct = default)
    {
        status?.Invoke("Reading the notebook…");
        var notebookId = await _repo.GetNotebookIdForSessionAsync(sessionId, ct);
        // The text is fetched with a limit of 60,000; an empty or whitespace result stops before
        // any model call.
        var text = await _repo.GetNotebookSourceTextAsync(notebookId, 60_000, ct);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("This notebook has no source text yet — add a file first.");
        status?.Invoke($"Generating the {kind}…");
        // Phases other than the two named ones, such as Writing, show as writing the summary.
        var (content, title) = await _artifacts.GenerateAsync(kind, text, options, p => status?.Invoke(p switch
        {
            ProcessingPhase.ExtractingPoints => "Extracting key points…",
            ProcessingPhase.Consolidating => "Consolidating key points…",
            _ => "Writing the summary…",
        }), ct);
        // Without a title, the name is the kind with a capital first letter followed by the local
        // date and time, so kind "quiz" gives "Quiz" and a timestamp.
        var artifact = new Artifact
        {
            NotebookId = notebookId,
            SessionId = sessionId,
            Kind = kind,
            Content = content,
            Name = string.IsNullOrWhiteSpace(title) ? $"{char.ToUpperInvariant(kind[0])}{kind[1..]} {DateTime.Now:yyyy-MM-dd HH:mm}" : title.Trim(),
        };
        await _repo.SaveArtifactAsync(artifact, ct);
        return artifact;
    }

    /// <summary>Counts a finished quiz attempt and keeps the best score; an unknown id is ignored.</summary>
    public async Task RecordQuizAttemptAsync(Guid artifactId, double scorePct)
    {
        var a = await _repo.GetArtifactAsync(artifactId);
        if (a is null) return;
        a.Attempts++;
        // Every call adds an attempt, while the best score only rises.
        a.BestScorePct = Math.Max(a.BestScorePct, scorePct);
        await _repo.SaveArtifactAsync(a);
    }
}
