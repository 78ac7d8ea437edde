/*
 * Maps the notebook model onto SQLite through EF Core: five sets, a convention that stores every
 * DateTimeOffset as a binary long, and relationships whose cascades remove a notebook's files,
 * their chunks, its sessions, their messages and its artifacts along with it. A file's table of
 * contents lives in one JSON column, compared by its serialized form so that edits inside the list
 * are noticed.
 */
using LearningUtils.Core.Models;
using LearningUtils.Core.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace LearningUtils.Core.Persistence;

public class LearningUtilsDbContext : DbContext
{
    public LearningUtilsDbContext(DbContextOptions<LearningUtilsDbContext> options) : base(options) { }

    public DbSet<Notebook> Notebooks => Set<Notebook>();
    public DbSet<ChatSession> Sessions => Set<ChatSession>();
    public DbSet<ChatMessage> Messages => Set<ChatMessage>();
    public DbSet<NotebookFile> Files => Set<NotebookFile>();
    public DbSet<Artifact> Artifacts => Set<Artifact>();

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // SQLite cannot ORDER BY a DateTimeOffset; stored as a binary long it sorts and keeps 0.1 ms.
        builder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Notebook>().HasMany(n => n.Files).WithOne().HasForeignKey(f => f.NotebookId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Notebook>().HasMany(n => n.Sessions).WithOne().HasForeignKey(s => s.NotebookId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<NotebookFile>().HasMany(f => f.Chunks).WithOne().HasForeignKey(c => c.NotebookFileId).OnDelete(DeleteBehavior.Cascade);
        // The converter writes "[]" when serialization fails and falls back to an empty list when
        // the column does not parse, so TableOfContents is never null after loading. The list is a
        // mutable reference, so the comparer compares serialized JSON to catch entries added or
        // edited in place, and it snapshots through a serialize and deserialize round trip, which
        // gives a deep copy.
        b.Entity<NotebookFile>().Property(f => f.TableOfContents).HasConversion(
            v => AppJson.TrySerialize(v) ?? "[]",
            v => AppJson.TryDeserialize<List<TocEntry>>(v) ?? new List<TocEntry>(),
            new ValueComparer<List<TocEntry>>(
                (x, y) => AppJson.TrySerialize(x) == AppJson.TrySerialize(y),
                v => (AppJson.TrySerialize(v) ?? "").GetHashCode(),
                v => AppJson.TryDeserialize<List<TocEntry>>(AppJson.TrySerialize(v)) ?? new List<TocEntry>()));
        // Messages link to a session with no navigation on either side, and deleting the session
        // deletes them; NotebookId gets its own index so messages can be filtered by notebook
        // directly.
        b.Entity<ChatMessage>().HasOne<ChatSession>().WithMany().HasForeignKey(m => m.SessionId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<ChatMessage>().HasIndex(m => m.NotebookId);
        b.Entity<Artifact>().HasOne<Notebook>().WithMany().HasForeignKey(a => a.NotebookId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a notebook removes its artifacts, but deleting a session only clears their
        // SessionId, so artifacts outlive the chat they came from.
        b.Entity<Artifact>().HasOne<ChatSession>().WithMany().HasForeignKey(a => a.SessionId).OnDelete(DeleteBehavior.SetNull);
    }
}
