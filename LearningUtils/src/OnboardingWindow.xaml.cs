using System.Windows;
using LearningUtils.ViewModels;
using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class OnboardingWindow : FluentWindow
{
    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Finishing and closing both end here, so either marks onboarding done.
        Closed += (_, _) => viewModel.Complete();
    }

    private void OnFinish(object sender, RoutedEventArgs e) => Close();
}
