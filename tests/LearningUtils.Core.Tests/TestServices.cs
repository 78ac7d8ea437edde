/*
 * Creates service providers for tests. Each call registers the core through AddLearningUtilsCore
 * over its own folder in the temp directory and creates the database before returning.
 * BuildWithEngineAsync works through BuildAsync's configure hook: it copies the llama-server files
 * into that folder and writes model files there.
 */
using LearningUtils.Core.Configuration;
using LearningUtils.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.Core.Tests;

/// <summary>Builds the core's services the way the app does, over a fresh temporary data folder.</summary>
public static class TestServices
{
    public static async Task<ServiceProvider> BuildAsync(Action<AppSettings>? configure = null)
    {
        // A new GUID per call keeps tests from sharing a database or model files.
        var folder = Path.Combine(Path.GetTempPath(), "learningutils-tests", Guid.NewGuid().ToString("N"));
        var sp = new ServiceCollection().AddLogging()
            .AddLearningUtilsCore(s => { s.DataFolder = folder; configure?.Invoke(s); })
            .BuildServiceProvider();
        // The database must exist before callers query tables or use repositories.
        await sp.EnsureDatabaseAsync();
        return sp;
    }

    /// <summary>Builds the services with the llama-server stand-in installed and small model files configured.</summary>
    public static Task<ServiceProvider> BuildWithEngineAsync(bool embeddings = true, Action<AppSettings>? configure = null) =>
        BuildAsync(s =>
        {
            // This runs after DataFolder is set, so the engine and model files land in this call's
            // folder.
            InstallEngine(s);
            s.Llama.ModelPath = WriteModel(s.DataFolder, "chat.gguf");
            if (embeddings) s.Llama.EmbeddingModelPath = WriteModel(s.DataFolder, "embed.gguf");
            // The caller's configure runs last, so it can override the model paths just set.
            configure?.Invoke(s);
        });

    /// <summary>Copies the built stand-in to where LlamaServerBinary looks for the configured version.</summary>
    public static void InstallEngine(AppSettings s)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "llama-server-stub");
        // The target is keyed by LlamaServerVersion, so changing that setting moves where the
        // files are copied.
        var target = Path.Combine(s.DataFolder, "llama-server", s.Llama.LlamaServerVersion);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        // On Unix, the copied llama-server file is given owner read, write and execute permission.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(target, "llama-server"),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static string WriteModel(string folder, string name)
    {
        var path = Path.Combine(folder, "models", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes a small text file at models/<name> under the folder and returns its full path for
        // the Llama settings.
        File.WriteAllText(path, "GGUF test model");
        return path;
    }
}
