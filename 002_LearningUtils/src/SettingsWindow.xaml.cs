using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class SettingsWindow : FluentWindow
{
    public SettingsWindow() { InitializeComponent(); }
}
