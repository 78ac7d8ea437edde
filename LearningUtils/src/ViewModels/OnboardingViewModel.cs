using CommunityToolkit.Mvvm.ComponentModel;
using LearningUtils.Core.Configuration;
using Microsoft.Extensions.Options;

namespace LearningUtils.ViewModels;

/// <summary>First-run setup: the answer language and the models (through <see cref="ModelsViewModel"/>).</summary>
public partial class OnboardingViewModel : ObservableObject
{
    private readonly AppSettings _settings;

    [ObservableProperty] private string _language;

    public ModelsViewModel Models { get; }

    public OnboardingViewModel(ModelsViewModel models, IOptions<AppSettings> settings)
    {
        Models = models;
        _settings = settings.Value;
        _language = _settings.PreferredLanguage;
    }

    /// <summary>Called when the window closes, finished or not, so onboarding does not show again.</summary>
    public void Complete()
    {
        var prefs = UserPreferencesStore.Load(_settings.DataFolder);
        prefs.PreferredLanguage = Language.Trim();
        prefs.OnboardingCompleted = true;
        UserPreferencesStore.Save(_settings.DataFolder, prefs);
        // Also applied now: on the first run the host was built before the choice was made.
        _settings.PreferredLanguage = prefs.PreferredLanguage;
    }
}
