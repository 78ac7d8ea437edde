/*
 * Shows an artifact in a window that uses the given view model as its data context and starts the
 * view model's asynchronous load once the window has loaded.
 */
using LearningUtils.ViewModels;
using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class ArtifactViewerWindow : FluentWindow
{
    public ArtifactViewerWindow(ArtifactViewerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The load runs from the Loaded event rather than in the constructor, so creating the
        // window never waits for it.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
