using LearningUtils.Core.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Persistence;

/// <summary>Backs up the live database and stages a backup to be restored at the next start.</summary>
public class DatabaseBackupService
{
    private const string PendingName = "restore-pending.db";
    private const string DatabaseName = "learningutils.db";
    private readonly AppSettings _settings;

    public DatabaseBackupService(IOptions<AppSettings> options) { _settings = options.Value; }

    /// <summary>Writes a consistent copy of the live database, WAL included.</summary>
    public async Task BackupAsync(string destinationPath, CancellationToken ct = default)
    {
        if (File.Exists(destinationPath)) File.Delete(destinationPath);
        await using var conn = new SqliteConnection($"Data Source={_settings.DatabasePath}");
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM INTO $path";
        cmd.Parameters.AddWithValue("$path", destinationPath);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Checks that the file is an SQLite database and stages it for the next start.</summary>
    public void RequestRestore(string backupPath)
    {
        var header = new byte[16];
        using (var fs = File.OpenRead(backupPath))
            if (fs.Read(header, 0, 16) < 16 || System.Text.Encoding.ASCII.GetString(header) != "SQLite format 3\0")
                throw new InvalidDataException("The file is not an SQLite database.");
        File.Copy(backupPath, Path.Combine(_settings.DataFolder, PendingName), overwrite: true);
    }

    /// <summary>
    /// Puts a staged backup in place of the live database. Runs before the database is opened;
    /// throws when the copy fails.
    /// </summary>
    public static void ApplyPendingRestore(string dataFolder)
    {
        var pending = Path.Combine(dataFolder, PendingName);
        if (!File.Exists(pending)) return;
        var db = Path.Combine(dataFolder, DatabaseName);
        File.Copy(pending, db, overwrite: true);
        File.Delete(db + "-wal");
        File.Delete(db + "-shm");
        File.Delete(pending);
    }
}
