using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class MainWindow : FluentWindow
{
    public MainWindow() { InitializeComponent(); }
}
