/*
 * Runs one chat turn for a session: it loads the session and its recent messages, gathers the
 * notebook's files with their chunks, classifies intent while rewriting the query, retrieves
 * chunks, asks the model for an answer, and then saves the exchange. Phase and progress callbacks
 * let a caller show each stage. Nothing is written until the final save, so an exception at any
 * earlier step leaves the database unchanged.
 */
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.Retrieval;
using Microsoft.EntityFrameworkCore;

namespace LearningUtils.Core.AI;

/// <summary>Drives a turn: plan → retrieve → answer → persist. UI-agnostic.</summary>
public sealed class ChatService
{
    private const int MaxHistoryMessages = 8;

    private readonly LearningUtilsDbContext _db;
    private readonly AIService _ai;
    private readonly NotebookRetrieval _retrieval;

    public ChatService(LearningUtilsDbContext db, AIService ai, NotebookRetrieval retrieval)
    {
        _db = db;
        _ai = ai;
        _retrieval = retrieval;
    }

    public async Task<ChatTurnResult> SendAsync(
        Guid sessionId,
        string userText,
        Action<ChatPhase>? onPhase,
        Action<string>? onProgress,
        CancellationToken ct = default)
    {
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct)
            ?? throw new InvalidOperationException("Session not found.");

        var history = await _db.Messages.Where(m => m.SessionId == sessionId).OrderBy(m => m.CreatedAt)
            .Select(m => new { m.Role, m.Content }).ToListAsync(ct);
        var hist = history.Select(h => (h.Role, h.Content)).ToList();
        // Keeps only the newest messages; with 12 stored, the first 4 are skipped and messages 5
        // through 12 remain.
        if (hist.Count > MaxHistoryMessages) hist = hist.Skip(hist.Count - MaxHistoryMessages).ToList();

        var files = await LoadRetrievalFilesAsync(session.NotebookId, ct);

        onPhase?.Invoke(ChatPhase.Understanding);
        var intentTask = _ai.ClassifyIntentAsync(userText, hist, ct);
        // On a first turn there is no earlier context to resolve, so the user's text is used as
        // the search query unchanged.
        var rewriteTask = hist.Count > 0 ? _ai.RewriteQueryAsync(userText, hist, ct) : Task.FromResult(userText);
        // Both tasks are already running, so intent classification and query rewriting happen
        // concurrently.
        await Task.WhenAll(intentTask, rewriteTask);
        var intent = await intentTask;
        var retrievalQuery = await rewriteTask;

        onPhase?.Invoke(ChatPhase.Searching);
        var retrieval = await _retrieval.RetrieveAsync(files, retrievalQuery, intent, ct);

        var answer = await _ai.ChatAsync(retrieval.Chunks, hist, userText, intent, onPhase, s => onProgress?.Invoke(s), ct);

        var now = DateTimeOffset.UtcNow;
        var userMsg = new ChatMessage { Role = "user", Content = userText, SessionId = sessionId, CreatedAt = now };
        // The extra millisecond makes the CreatedAt ordering used when loading history place the
        // answer after its question.
        var assistantMsg = new ChatMessage { Role = "assistant", Content = answer, SessionId = sessionId, CreatedAt = now.AddMilliseconds(1) };
        assistantMsg.SetSources(retrieval.Sources);
        assistantMsg.SetPlan(intent);
        _db.Messages.Add(userMsg);
        _db.Messages.Add(assistantMsg);
        // Uses the full history count, so only the first turn of a session still named "New
        // session" renames it.
        if (history.Count == 0 && session.Name == "New session") session.Name = Shorten(userText, 60);
        session.UpdatedAt = now;
        var nb = await _db.Notebooks.FindAsync([session.NotebookId], ct);
        if (nb is not null) nb.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);

        return new ChatTurnResult { AssistantMessage = assistantMsg, Intent = intent, RetrievalSummary = retrieval.Summary };
    }

    private async Task<List<RetrievalFile>> LoadRetrievalFilesAsync(Guid notebookId, CancellationToken ct)
    {
        // Ordering by AddedAt fixes each file's Index, which citations refer back to.
        var files = await _db.Files.Where(f => f.NotebookId == notebookId)
            .Include(f => f.Chunks).OrderBy(f => f.AddedAt).ToListAsync(ct);
        var result = new List<RetrievalFile>();
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            result.Add(new RetrievalFile
            {
                Index = i,
                FileName = f.OriginalName,
                // Guarantee stored order matches what surfaces cite (Index/Position).
                Chunks = f.Chunks.OrderBy(c => c.Position).ToList(),
                Toc = f.TableOfContents,
                ExtractedText = f.ExtractedText,
            });
        }
        return result;
    }

    private static string Shorten(string s, int max)
    {
        s = s.Trim().Replace('\n', ' ');
        // A 100-character message becomes its first 60 characters, with trailing spaces trimmed,
        // plus an ellipsis.
        return s.Length > max ? s[..max].TrimEnd() + "…" : s;
    }
}
