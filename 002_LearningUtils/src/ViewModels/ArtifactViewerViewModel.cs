using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.ViewModels;

public partial class ArtifactViewerViewModel : ObservableObject
{
    public ArtifactViewerViewModel(IServiceScopeFactory scopeFactory, Guid artifactId) { }

    public Task LoadAsync() => throw new NotImplementedException("Artifact viewer and Citations page");
}
