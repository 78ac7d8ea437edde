using System.Windows;
using Wpf.Ui.Controls;

namespace LearningUtils;

/// <summary>Modal prompt for many URLs at once; DialogResult is true only on Add.</summary>
public partial class BulkUrlsWindow : FluentWindow
{
    public BulkUrlsWindow() { InitializeComponent(); }

    /// <summary>The entered URLs, split at line breaks and spaces.</summary>
    public IReadOnlyList<string> Urls =>
        UrlsBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
