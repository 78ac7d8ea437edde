using Wpf.Ui.Controls;

namespace LearningUtils;

public partial class InputDialog : FluentWindow
{
    public InputDialog() { InitializeComponent(); }

    public static Task<string?> ShowAsync(string title, string label, string initialValue) => throw new NotImplementedException("Notebook screens: list, detail, sessions, chat, sources, artifacts, transform");
}
