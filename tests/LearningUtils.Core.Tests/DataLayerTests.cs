/*
 * Exercises the notebook repository, the database context and the backup service, each test on a
 * fresh provider from TestServices. Most tests seed rows straight through LearningUtilsDbContext,
 * then read them back through NotebookRepository and assert on order, trimming, cascading deletes
 * and round-tripped sources and plans. The backup test spans two providers. The second is built on
 * the first one's data folder to act as the next start. Its order of steps matters: stage the
 * restore, clear pooled connections, apply the restore, then rebuild.
 */
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.Retrieval;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task Notebooks_are_created_listed_opened_and_deleted_with_everything_they_hold()
    {
        // Each test awaits its own provider, and disposing it with await using ends its services
        // when the test finishes.
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        var first = await repo.CreateAsync("First");
        var second = await repo.CreateAsync("Second");
        // The list comes back newest first: Second was created after First, so it leads.
        Assert.Equal(["Second", "First"], (await repo.ListAsync()).Select(n => n.Name));

        var opened = await repo.GetAsync(first.Id);
        // Creating a notebook also creates exactly one session, which the seeded message and
        // artifact below attach to.
        var sessionId = Assert.Single(opened!.Sessions).Id;
        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        var file = new NotebookFile { NotebookId = first.Id, OriginalName = "a.txt", ExtractedText = "text" };
        // A file with one chunk, a message and an artifact give the delete something to remove at
        // every level the notebook owns.
        file.Chunks.Add(new NotebookChunk { Position = 0, Text = "text" });
        db.Files.Add(file);
        db.Messages.Add(new ChatMessage { SessionId = sessionId, Role = "user", Content = "hi" });
        db.Artifacts.Add(new Artifact { NotebookId = first.Id, SessionId = sessionId, Kind = ArtifactKinds.Quiz, Name = "Q" });
        await db.SaveChangesAsync();

        await repo.DeleteAsync(first.Id);
        // Deleting an unknown id must not throw; it changes nothing.
        await repo.DeleteAsync(Guid.NewGuid());
        var check = sp.GetRequiredService<LearningUtilsDbContext>();
        Assert.Equal(second.Id, Assert.Single(await check.Notebooks.ToListAsync()).Id);
        Assert.Empty(await check.Files.ToListAsync());
        Assert.Empty(await check.Set<NotebookChunk>().ToListAsync());
        Assert.Empty(await check.Messages.ToListAsync());
        Assert.Empty(await check.Artifacts.ToListAsync());
        // The one session left belongs to Second, which shows that First's session went with its
        // notebook.
        Assert.Single(await check.Sessions.ToListAsync());
    }

    [Fact]
    public async Task Sessions_are_listed_newest_first_renamed_counted_and_deleted_with_their_messages()
    {
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        var nb = await repo.CreateAsync("N");
        // The default session is created before the new one, which is why it sorts last in the
        // newest-first list below.
        var defaultId = await repo.GetOrCreateDefaultSessionAsync(nb.Id);
        var created = await repo.CreateSessionAsync(nb.Id);
        // A session created without a name gets the placeholder New session.
        Assert.Equal("New session", created.Name);
        Assert.Equal([created.Id, defaultId], (await repo.GetSessionsAsync(nb.Id)).Select(s => s.Id));

        // Names are trimmed, and the next two calls are ignored: a blank name and an unknown
        // session id leave Physics as the name.
        await repo.RenameSessionAsync(created.Id, "  Physics  ");
        await repo.RenameSessionAsync(created.Id, "   ");
        await repo.RenameSessionAsync(Guid.NewGuid(), "ignored");
        Assert.Equal("Physics", (await repo.GetSessionsAsync(nb.Id)).First(s => s.Id == created.Id).Name);
        // A session can be mapped back to the notebook that owns it.
        Assert.Equal(nb.Id, await repo.GetNotebookIdForSessionAsync(created.Id));

        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        db.Messages.Add(new ChatMessage { SessionId = created.Id, Role = "user", Content = "q" });
        db.Artifacts.Add(new Artifact { NotebookId = nb.Id, SessionId = created.Id, Kind = ArtifactKinds.Summary });
        await db.SaveChangesAsync();
        // The pair of counts is one message and one artifact for this session.
        Assert.Equal((1, 1), await repo.GetSessionCountsAsync(created.Id));

        await repo.DeleteSessionAsync(created.Id);
        var check = sp.GetRequiredService<LearningUtilsDbContext>();
        Assert.Empty(await check.Messages.ToListAsync());
        // Deleting a session removes its messages but keeps its artifact, now detached with a null
        // SessionId.
        Assert.Null(Assert.Single(await check.Artifacts.ToListAsync()).SessionId);
        // The default session survives the delete, so asking again returns the same id rather than
        // creating a new one.
        Assert.Equal(defaultId, await repo.GetOrCreateDefaultSessionAsync(nb.Id));
    }

    [Fact]
    public async Task Artifacts_are_inserted_updated_renamed_and_listed_per_session_and_notebook()
    {
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        var nb = await repo.CreateAsync("N");
        var session = await repo.GetOrCreateDefaultSessionAsync(nb.Id);
        var other = await repo.CreateSessionAsync(nb.Id);
        var a = new Artifact { NotebookId = nb.Id, SessionId = session, Kind = ArtifactKinds.Mindmap, Name = "Map", Content = "# Root" };
        // The saved artifact's Id is reused below to update and rename the same row.
        await repo.SaveArtifactAsync(a);
        await repo.SaveArtifactAsync(new Artifact { NotebookId = nb.Id, SessionId = other.Id, Kind = ArtifactKinds.Quiz, Name = "Quiz" });

        a.Content = "# Changed";
        // A newly resolved repository saves the same instance again, which must update the
        // existing row: the session still holds a single artifact afterwards.
        await sp.GetRequiredService<NotebookRepository>().SaveArtifactAsync(a);
        await repo.RenameArtifactAsync(a.Id, " Renamed ");
        // An empty name is ignored, so the trimmed name Renamed stays.
        await repo.RenameArtifactAsync(a.Id, "");

        var fresh = sp.GetRequiredService<NotebookRepository>();
        // Only the default session's artifact is returned, because the Quiz belongs to the other
        // session.
        var saved = Assert.Single(await fresh.GetArtifactsAsync(session));
        Assert.Equal(("Renamed", "# Changed"), (saved.Name, saved.Content));
        // Across the whole notebook both artifacts come back, in this order.
        Assert.Equal(["Quiz", "Renamed"], (await fresh.GetArtifactsForNotebookAsync(nb.Id)).Select(x => x.Name));
        Assert.NotNull(await fresh.GetArtifactAsync(a.Id));
    }

    [Fact]
    public async Task Notebook_source_text_joins_files_in_order_and_is_capped()
    {
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        var nb = await repo.CreateAsync("N");
        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        // Files are added out of order with explicit AddedAt times, so the expected order comes
        // from the times and not from insertion.
        var t = DateTimeOffset.UtcNow;
        db.Files.AddRange(
            new NotebookFile { NotebookId = nb.Id, OriginalName = "b", ExtractedText = "second", AddedAt = t.AddMinutes(1) },
            new NotebookFile { NotebookId = nb.Id, OriginalName = "blank", ExtractedText = "  ", AddedAt = t.AddMinutes(2) },
            new NotebookFile { NotebookId = nb.Id, OriginalName = "a", ExtractedText = "first", AddedAt = t });
        await db.SaveChangesAsync();

        // Sorted by AddedAt the texts are first, second and the blank one; the blank one is
        // skipped and the rest are joined by a blank line.
        Assert.Equal("first\n\nsecond", await repo.GetNotebookSourceTextAsync(nb.Id));
        // A cap of 9 cuts the joined text: first (5) plus two newlines (2) plus se (2) makes 9
        // characters.
        Assert.Equal("first\n\nse", await repo.GetNotebookSourceTextAsync(nb.Id, 9));
        // GetFilesAsync keeps the blank file and lists all three files in AddedAt order.
        Assert.Equal(["a", "b", "blank"], (await repo.GetFilesAsync(nb.Id)).Select(f => f.OriginalName));
    }

    [Fact]
    public async Task Legacy_messages_move_into_a_new_session_once()
    {
        await using var sp = await TestServices.BuildAsync();
        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        var nb = new Notebook { Name = "Old" };
        db.Notebooks.Add(nb);
        // A message tied directly to the notebook with no session is the legacy form that the
        // migration moves.
        db.Messages.Add(new ChatMessage { NotebookId = nb.Id, Role = "user", Content = "old question" });
        await db.SaveChangesAsync();

        var repo = sp.GetRequiredService<NotebookRepository>();
        await repo.MigrateLegacyMessagesAsync(nb.Id);
        // Running the migration twice must still leave exactly one session holding exactly one
        // message.
        await repo.MigrateLegacyMessagesAsync(nb.Id);

        var session = Assert.Single(await repo.GetSessionsAsync(nb.Id));
        var moved = Assert.Single(await repo.GetMessagesAsync(session.Id));
        // A moved message loses its NotebookId and belongs only to its session.
        Assert.Null(moved.NotebookId);
    }

    [Fact]
    public async Task Message_sources_and_plan_round_trip_through_the_database()
    {
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        var session = await repo.GetOrCreateDefaultSessionAsync((await repo.CreateAsync("N")).Id);
        var msg = new ChatMessage { SessionId = session, Role = "assistant", Content = "a [1]" };
        msg.SetSources([new ChatSource { Index = 1, FileName = "f.txt", ChunkPosition = 3, Snippet = "s", IsTable = true }]);
        msg.SetPlan(new QueryIntent { Kind = QueryKind.Comparison, Depth = QueryDepth.Deep, SubQuestions = ["a?", "b?"] });
        // The plain message is stamped one millisecond earlier, so the expected order user,
        // assistant follows from the timestamps and not from insertion order.
        var plain = new ChatMessage { SessionId = session, Role = "user", Content = "q", CreatedAt = msg.CreatedAt.AddMilliseconds(-1) };
        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        db.Messages.AddRange(msg, plain);
        await db.SaveChangesAsync();

        var loaded = await repo.GetMessagesAsync(session);
        Assert.Equal(["user", "assistant"], loaded.Select(m => m.Role));
        // A message saved without sources or a plan reads back with an empty source list and a
        // null plan.
        Assert.Empty(loaded[0].Sources);
        Assert.Null(loaded[0].Plan);
        var source = Assert.Single(loaded[1].Sources);
        Assert.Equal(("f.txt", 3, true), (source.FileName, source.ChunkPosition, source.IsTable));
        Assert.Equal((QueryKind.Comparison, QueryDepth.Deep), (loaded[1].Plan!.Kind, loaded[1].Plan!.Depth));
        Assert.Equal(["a?", "b?"], loaded[1].Plan!.SubQuestions!);
    }

    [Fact]
    public async Task Backup_is_staged_and_restored_at_the_next_start()
    {
        await using var sp = await TestServices.BuildAsync();
        var repo = sp.GetRequiredService<NotebookRepository>();
        await repo.CreateAsync("Kept");
        var backup = sp.GetRequiredService<DatabaseBackupService>();
        var folder = sp.GetRequiredService<IOptions<AppSettings>>().Value.DataFolder;
        var backupPath = Path.Combine(folder, "backup.db");
        // The backup captures only Kept; Lost is created afterwards and must be gone after the
        // restore.
        await backup.BackupAsync(backupPath);
        await repo.CreateAsync("Lost");

        var notDb = Path.Combine(folder, "notes.txt");
        File.WriteAllText(notDb, "not a database at all");
        // A file that is not a database is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => backup.RequestRestore(notDb));
        backup.RequestRestore(backupPath);
        // Pooled SQLite connections can keep the database file open, so they are cleared before
        // the restore replaces it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // The restore is applied statically on the data folder, before any services are built, and
        // it consumes the staged restore-pending.db.
        DatabaseBackupService.ApplyPendingRestore(folder);
        Assert.False(File.Exists(Path.Combine(folder, "restore-pending.db")));
        // A second provider on the same folder acts as the next start and sees only the backed-up
        // notebook.
        await using var restarted = await TestServices.BuildAsync(s => s.DataFolder = folder);
        Assert.Equal(["Kept"], (await restarted.GetRequiredService<NotebookRepository>().ListAsync()).Select(n => n.Name));
    }
}
