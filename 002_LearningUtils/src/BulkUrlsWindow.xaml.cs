using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class BulkUrlsWindow : FluentWindow
{
    public BulkUrlsWindow() { InitializeComponent(); }

    public IReadOnlyList<string> Urls => throw new NotImplementedException("Artifact viewer and Citations page");
}
