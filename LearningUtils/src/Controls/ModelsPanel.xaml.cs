using System.Windows.Controls;

namespace LearningUtils.Controls;

/// <summary>Model download and GPU options over a ModelsViewModel DataContext.</summary>
public partial class ModelsPanel : UserControl
{
    public ModelsPanel() { InitializeComponent(); }
}
