using CommunityToolkit.Mvvm.ComponentModel;

namespace LearningUtils.ViewModels;

public partial class OnboardingViewModel : ObservableObject
{
}
