/*
 * Reads and writes notebooks, their chat sessions, files, messages and saved artifacts through one
 * Entity Framework Core context. Messages and artifacts belong to a session, and sessions and
 * files belong to a notebook. Methods that write persist their change before returning, through
 * SaveChangesAsync or, for the legacy message move, a bulk update. Methods that look up a single
 * record by id return quietly when nothing matches. Every method shares the one context, so
 * entities it tracks stay attached across calls on the same instance.
 */
using LearningUtils.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace LearningUtils.Core.Persistence;

public class NotebookRepository
{
    /// <summary>
    /// Any tracked change made through this context is written by whichever method next calls
    /// SaveChangesAsync, not only by the method that made it.
    /// </summary>
    private readonly LearningUtilsDbContext _db;
    public NotebookRepository(LearningUtilsDbContext db) { _db = db; }

    // ==================== Notebook CRUD ====================
    public async Task<List<Notebook>> ListAsync(CancellationToken ct = default) =>
        await _db.Notebooks.OrderByDescending(n => n.UpdatedAt).ToListAsync(ct);

    /// <summary>
    /// Loads Files and Sessions with the notebook so callers can read both collections without
    /// further queries; null when no notebook has this id.
    /// </summary>
    public async Task<Notebook?> GetAsync(Guid id, CancellationToken ct = default) =>
        await _db.Notebooks.Include(n => n.Files).Include(n => n.Sessions)
            .FirstOrDefaultAsync(n => n.Id == id, ct);

    public async Task<Notebook> CreateAsync(string name, CancellationToken ct = default)
    {
        var nb = new Notebook { Name = name };
        // Auto-create a default session
        nb.Sessions.Add(new ChatSession { NotebookId = nb.Id });
        _db.Notebooks.Add(nb);
        await _db.SaveChangesAsync(ct);
        return nb;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities already tracked before querying; an unknown id leaves the
        // database unchanged.
        var nb = await _db.Notebooks.FindAsync(new object?[] { id }, ct);
        if (nb is null) return;
        _db.Notebooks.Remove(nb);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Saves the whole context, so other pending changes go in too; the notebook must be tracked by
    /// this context for the new UpdatedAt to be detected.
    /// </summary>
    public Task TouchAsync(Notebook nb, CancellationToken ct = default)
    {
        nb.UpdatedAt = DateTimeOffset.UtcNow;
        return _db.SaveChangesAsync(ct);
    }

    public async Task<List<NotebookFile>> GetFilesAsync(Guid notebookId, CancellationToken ct = default) =>
        await _db.Files.Where(f => f.NotebookId == notebookId)
            .OrderBy(f => f.AddedAt).ToListAsync(ct);

    public async Task<Guid> GetOrCreateDefaultSessionAsync(Guid notebookId, CancellationToken ct = default)
    {
        // Casting to Guid? makes an empty result null instead of Guid.Empty, so "no session" is
        // distinguishable; otherwise the oldest session by CreatedAt is reused.
        var existing = await _db.Sessions.Where(s => s.NotebookId == notebookId)
            .OrderBy(s => s.CreatedAt).Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        if (existing is not null) return existing.Value;
        var s = new ChatSession { NotebookId = notebookId };
        _db.Sessions.Add(s); await _db.SaveChangesAsync(ct);
        return s.Id;
    }

    public async Task<List<ChatSession>> GetSessionsAsync(Guid notebookId, CancellationToken ct = default) =>
        await _db.Sessions.Where(s => s.NotebookId == notebookId)
            .OrderByDescending(s => s.UpdatedAt).ToListAsync(ct);

    public async Task<ChatSession> CreateSessionAsync(Guid notebookId, CancellationToken ct = default)
    {
        var s = new ChatSession { NotebookId = notebookId };
        _db.Sessions.Add(s); await _db.SaveChangesAsync(ct);
        return s;
    }

    public async Task RenameSessionAsync(Guid sessionId, string name, CancellationToken ct = default)
    {
        var s = await _db.Sessions.FindAsync(new object?[] { sessionId }, ct);
        if (s is null) return;
        // A blank or whitespace name keeps the old one, while "  Intro " is stored as "Intro";
        // UpdatedAt moves forward either way.
        s.Name = string.IsNullOrWhiteSpace(name) ? s.Name : name.Trim();
        s.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        var s = await _db.Sessions.FindAsync(new object?[] { sessionId }, ct);
        if (s is null) return;
        _db.Sessions.Remove(s);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<(int Messages, int Artifacts)> GetSessionCountsAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Two separate count queries, one per table, filtered by the same session id.
        var messageCount = await _db.Messages.CountAsync(m => m.SessionId == sessionId, ct);
        var artifactCount = await _db.Artifacts.CountAsync(a => a.SessionId == sessionId, ct);
        return (messageCount, artifactCount);
    }

    // ==================== Artifacts (per-session saved objects) ====================
    // Artifacts are session-scoped (SessionId) but can also be listed notebook-wide.

    public async Task<List<Artifact>> GetArtifactsAsync(Guid sessionId, CancellationToken ct = default) =>
        await _db.Artifacts.Where(a => a.SessionId == sessionId)
            .OrderByDescending(a => a.CreatedAt).ToListAsync(ct);

    public async Task<List<Artifact>> GetArtifactsForNotebookAsync(Guid notebookId, CancellationToken ct = default) =>
        await _db.Artifacts.Where(a => a.NotebookId == notebookId)
            .OrderByDescending(a => a.CreatedAt).ToListAsync(ct);

    public async Task<Artifact?> GetArtifactAsync(Guid artifactId, CancellationToken ct = default) =>
        await _db.Artifacts.FindAsync(new object?[] { artifactId }, ct);

    public async Task RenameArtifactAsync(Guid artifactId, string name, CancellationToken ct = default)
    {
        var a = await _db.Artifacts.FindAsync(new object?[] { artifactId }, ct);
        if (a is null) return;
        // Same blank-name rule as session renaming, but no timestamp is updated here.
        a.Name = string.IsNullOrWhiteSpace(name) ? a.Name : name.Trim();
        await _db.SaveChangesAsync(ct);
    }

    public async Task SaveArtifactAsync(Artifact artifact, CancellationToken ct = default)
    {
        // An extra existence query by id chooses between Update, which marks every property
        // modified, and Add for a new row.
        if (await _db.Artifacts.AnyAsync(a => a.Id == artifact.Id, ct))
            _db.Artifacts.Update(artifact);
        else
            _db.Artifacts.Add(artifact);
        await _db.SaveChangesAsync(ct);
    }

    // ==================== Messages & Files ====================
    public async Task<List<ChatMessage>> GetMessagesAsync(Guid sessionId, CancellationToken ct = default) =>
        await _db.Messages.Where(m => m.SessionId == sessionId)
            .OrderBy(m => m.CreatedAt).ToListAsync(ct);

    public async Task<NotebookFile?> GetFileAsync(Guid fileId, CancellationToken ct = default) =>
        await _db.Files.Include(f => f.Chunks).FirstOrDefaultAsync(f => f.Id == fileId, ct);

    /// Concatenated extracted text of all files in a notebook, capped.
    public async Task<string> GetNotebookSourceTextAsync(Guid notebookId, int cap = 60_000, CancellationToken ct = default)
    {
        // Files are taken in the order they were added; null or whitespace texts are dropped
        // before joining with blank lines.
        var parts = await _db.Files.Where(f => f.NotebookId == notebookId)
            .OrderBy(f => f.AddedAt).Select(f => f.ExtractedText).ToListAsync(ct);
        var all = string.Join("\n\n", parts.Where(t => !string.IsNullOrWhiteSpace(t)));
        // With the default cap of 60,000 and 75,000 joined characters, only the first 60,000 are
        // returned, which may cut a file's text mid-way.
        return all.Length > cap ? all[..cap] : all;
    }

    /// Returns the parent Notebook id for a given session id.
    public async Task<Guid> GetNotebookIdForSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        await _db.Sessions.Where(s => s.Id == sessionId).Select(s => s.NotebookId).FirstOrDefaultAsync(ct);

    public async Task DeleteFileAsync(Guid fileId, CancellationToken ct = default)
    {
        // An unknown file id is a no-op.
        var f = await _db.Files.FindAsync(new object?[] { fileId }, ct);
        if (f is null) return;
        _db.Files.Remove(f);
        await _db.SaveChangesAsync(ct);
    }

    /// One-time migration: if a notebook has no sessions but has legacy messages keyed by
    /// NotebookId, move them into a new session.
    public async Task MigrateLegacyMessagesAsync(Guid notebookId, CancellationToken ct = default)
    {
        // Runs only when the notebook has no sessions yet and some messages still carry its
        // NotebookId; otherwise it returns without writing.
        var hasSession = await _db.Sessions.AnyAsync(s => s.NotebookId == notebookId, ct);
        if (hasSession) return;
        var hasMessages = await _db.Messages.AnyAsync(m => m.NotebookId == notebookId, ct);
        if (!hasMessages) return;
        var session = new ChatSession { NotebookId = notebookId };
        _db.Sessions.Add(session);
        // The session is saved first so its row exists before messages are pointed at it.
        await _db.SaveChangesAsync(ct);
        // ExecuteUpdateAsync runs as one database statement outside the change tracker, so message
        // entities already tracked keep their old SessionId and NotebookId in memory.
        await _db.Messages.Where(m => m.NotebookId == notebookId)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.SessionId, session.Id)
                                      .SetProperty(m => m.NotebookId, (Guid?)null), ct);
    }
}
