/*
 * Default app settings: the data folder sits under local application data, and the database path
 * follows it.
 */
namespace LearningUtils.Core.Configuration;

public class AppSettings
{
    public static string DefaultDataFolder()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "LearningUtilsData");
    }

    public string DataFolder { get; set; } = DefaultDataFolder();

    /// <summary>
    /// Recomputed on each read, so changing DataFolder also moves the database file.
    /// </summary>
    public string DatabasePath => Path.Combine(DataFolder, "learningutils.db");

    public string PreferredLanguage { get; set; } = "English";

    public LlamaSettings Llama { get; set; } = new();
}
