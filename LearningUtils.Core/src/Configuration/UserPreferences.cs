/*
 * Keeps user preferences as indented JSON in preferences.json inside the data folder, read and
 * written whole.
 */
using System.Text.Json;

namespace LearningUtils.Core.Configuration;

public sealed class UserPreferences
{
    public string PreferredLanguage { get; set; }
    public string CitationStyle { get; set; }
    public string CitationSystemPrompt { get; set; }
    public string CitationInstruction { get; set; }
    public string MindmapPalette { get; set; }
    /// <summary>Whether the first-launch onboarding has been completed.</summary>
    public bool OnboardingCompleted { get; set; }
    public bool GpuUnstable { get; set; }
}

public static class UserPreferencesStore
{
    public static string FilePath(string dataFolder) => Path.Combine(dataFolder, "preferences.json");

    public static UserPreferences Load(string dataFolder)
    {
        var path = FilePath(dataFolder);
        // Missing, unreadable or malformed files, and a JSON null, give defaults: null strings and
        // false flags, so onboarding shows as not completed.
        if (!File.Exists(path)) return new UserPreferences();
        try { return JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path)) ?? new UserPreferences(); }
        catch { return new UserPreferences(); }
    }

    public static void Save(string dataFolder, UserPreferences prefs)
    {
        // Creates the folder first so saving works before anything else has made it.
        Directory.CreateDirectory(dataFolder);
        File.WriteAllText(FilePath(dataFolder), JsonSerializer.Serialize(prefs, Options));
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
