using System.Windows.Media;
using Wpf.Ui.Controls;

namespace LearningUtils.ViewModels;

/// <summary>One notebook on the list page, with its resolved icon and accent.</summary>
public record NotebookTile(Guid Id, string Name, SymbolRegular Icon, Brush Accent, string Subtitle);
