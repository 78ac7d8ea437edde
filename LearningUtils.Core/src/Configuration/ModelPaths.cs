/*
 * Moves app data once from an older folder under local application data into the current default
 * folder, and stores model choices as indented JSON in models.json. Migration only runs when the
 * new folder lacks the database and the old one has it. It moves the known files and the models
 * directory, then rewrites saved model paths that still point into the old folder. Each step
 * swallows its own errors, so migration never throws to its caller.
 */
using System.Text.Json;

namespace LearningUtils.Core.Configuration;

/// <summary>
/// One-shot move of data from the legacy data folder into the current one.
/// </summary>
public static class DataFolderMigration
{
    public static void MigrateFromLegacyLocation()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var legacy = Path.Combine(localAppData, "LearningUtils");
            var current = AppSettings.DefaultDataFolder();

            // Nothing to do if paths coincide, the new folder is already populated,
            // or there is no legacy database.
            if (string.Equals(legacy, current, StringComparison.OrdinalIgnoreCase)) return;
            // A database already in the current folder means the new folder is in use; returning
            // here keeps it from being overwritten.
            if (File.Exists(Path.Combine(current, "learningutils.db"))) return;
            if (!File.Exists(Path.Combine(legacy, "learningutils.db"))) return;

            Directory.CreateDirectory(current);

            // The -wal and -shm files are SQLite's side files and move with the database, so log
            // data not yet checkpointed into the main file stays with it.
            foreach (var f in new[] { "learningutils.db", "learningutils.db-wal", "learningutils.db-shm", "models.json", "preferences.json" })
            {
                MoveFile(Path.Combine(legacy, f), Path.Combine(current, f));
            }
            MoveDir(Path.Combine(legacy, "models"), Path.Combine(current, "models"));

            // Re-target stored absolute model paths if they pointed under legacy.
            RetargetModelPaths(legacy, current);
        }
        catch { /* best effort */ }
    }

    private static void RetargetModelPaths(string legacy, string current)
    {
        try
        {
            // Reads models.json from the current folder, so it must run after the files have been
            // moved; it rewrites the file even when neither path changed.
            var paths = UserModelSettingsStore.Load(current);
            paths.ChatModelPath = Retarget(paths.ChatModelPath, legacy, current);
            paths.EmbeddingModelPath = Retarget(paths.EmbeddingModelPath, legacy, current);
            UserModelSettingsStore.Save(current, paths);
        }
        catch { }
    }

    private static string Retarget(string path, string oldRoot, string newRoot)
    {
        if (string.IsNullOrEmpty(path)) return path;
        // The trailing separator stops a sibling such as LearningUtilsData from matching: with
        // legacy <local>\LearningUtils, the path <local>\LearningUtils\models\a.gguf becomes
        // <current>\models\a.gguf.
        var prefix = oldRoot + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(newRoot, path[prefix.Length..])
            : path;
    }

    private static void MoveFile(string src, string dst)
    {
        // Skips an existing destination; an error here doesn't stop the remaining files.
        try { if (File.Exists(src) && !File.Exists(dst)) File.Move(src, dst); } catch { }
    }

    private static void MoveDir(string src, string dst)
    {
        try { if (Directory.Exists(src) && !Directory.Exists(dst)) Directory.Move(src, dst); } catch { }
    }
}

public sealed class ModelPaths
{
    public string ChatModelPath { get; set; }
    public string EmbeddingModelPath { get; set; }
    public string EmbeddingPoolingType { get; set; }
    public bool? UseE5Prefixes { get; set; }
    public int? GpuLayerCount { get; set; }
    public string ChatFormat { get; set; }
    public bool? EnableThinking { get; set; }
    public int? ContextSize { get; set; }
}

public static class UserModelSettingsStore
{
    public static string FilePath(string dataFolder) => Path.Combine(dataFolder, "models.json");
    public static string ModelsFolder(string dataFolder) => Path.Combine(dataFolder, "models");

    public static ModelPaths Load(string dataFolder)
    {
        var path = FilePath(dataFolder);
        // Missing, unreadable or malformed files, and a JSON null, all give an empty ModelPaths.
        if (!File.Exists(path)) return new ModelPaths();
        try { return JsonSerializer.Deserialize<ModelPaths>(File.ReadAllText(path)) ?? new ModelPaths(); }
        catch { return new ModelPaths(); }
    }

    public static void Save(string dataFolder, ModelPaths paths)
    {
        Directory.CreateDirectory(dataFolder);
        File.WriteAllText(FilePath(dataFolder), JsonSerializer.Serialize(paths, Options));
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
