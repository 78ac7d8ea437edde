using LearningUtils.ViewModels;
using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class OnboardingWindow : FluentWindow
{
    public OnboardingWindow(OnboardingViewModel viewModel) { InitializeComponent(); DataContext = viewModel; }
}
