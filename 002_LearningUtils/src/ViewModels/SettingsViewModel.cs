using CommunityToolkit.Mvvm.ComponentModel;

namespace LearningUtils.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    public void RefreshStatus() => throw new NotImplementedException("WPF app builds: shell, start-up, settings, models, onboarding");
    public void RefreshAccelerator() => throw new NotImplementedException("WPF app builds: shell, start-up, settings, models, onboarding");
    public void Detach() => throw new NotImplementedException("WPF app builds: shell, start-up, settings, models, onboarding");
}
