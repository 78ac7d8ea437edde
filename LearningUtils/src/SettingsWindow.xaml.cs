using LearningUtils.ViewModels;
using Wpf.Ui.Controls;

namespace LearningUtils;

/// <summary>The "Manage models" window, opened from the Settings page.</summary>
public partial class SettingsWindow : FluentWindow
{
    public SettingsWindow(ModelsViewModel viewModel) { InitializeComponent(); DataContext = viewModel; }
}
